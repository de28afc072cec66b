/*
 * HL7 data types as public-field classes: identifiers, coded values, and time intervals whose
 * bounds are QTY subclasses.
 */
using System.Runtime.Serialization;

namespace MinoTia.HL7.ITS
{
    /// <summary>Instance identifier.</summary>
    public class II
    {
        public string root;
        public string extension;

        public II()
        {
        }

        public II(string root, string extension)
        {
            this.root = root;
            this.extension = extension;
        }
    }

    /// <summary>Coded value.</summary>
    public class CV
    {
        public string code;
        public string codeSystem;
    }

    /// <summary>Coded simple value.</summary>
    public class CS
    {
    }

    /// <summary>Quantity.</summary>
    [KnownType(typeof(IVXB_TS))]
    public abstract class QTY
    {
    }

    /// <summary>Interval boundary of a point in time.</summary>
    public class IVXB_TS : QTY
    {
        /// <summary>
        /// Whether the bound's own point in time belongs to the interval.
        /// </summary>
        public bool inclusive;
        public string value;
    }

    public enum ItemsChoiceType2
    {
        low,
        high
    }

    /// <summary>Interval of points in time.</summary>
    public class IVL_TS
    {
        /// <summary>
        /// The bounds are paired by index with ItemsElementName, which names each one low or high,
        /// so both arrays must have the same length and order.
        /// </summary>
        public QTY[] items;
        public ItemsChoiceType2[] ItemsElementName;
    }
}
