/*
 * Maps a registered type (DateTime, string, bool or int) to a converter that turns values into
 * strings and back. The static TypeSerializer methods choose the converter by the type argument,
 * not by the value's runtime type. They throw a plain Exception naming the type when none is
 * registered.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Serialization;


namespace MinoTia.DocumentManagement.ServiceAgent.Utilities
{
    /// <summary>
    /// Contract each converter implements: value to string, and string back to a value, either
    /// typed or boxed.
    /// </summary>
    public abstract class TypeSerializerAbstract
    {
        public abstract string ToString(object item);
        public abstract T ToObject<T>(string stringValue) where T : class;
        public abstract object ToObject(string stringValue);
    }

    public class TypeSerializer
    {
        private static Dictionary<Type, TypeSerializerAbstract> _serializers;

        static TypeSerializer()
        {
            _serializers = new Dictionary<Type,TypeSerializerAbstract>();
            _serializers.Add(typeof(DateTime), new DateTimeSerializer());
            _serializers.Add(typeof(string), new StringSerializer());
            _serializers.Add(typeof(bool), new BoolSerializer());
            _serializers.Add(typeof(int), new IntSerializer());
        }

        /// <summary>
        /// The converter is chosen by T, and item is passed on unchanged, so StringSerializer casts
        /// it and throws for a non-string.
        /// </summary>
        public static string ToString<T>(object item)
        {
            if (!_serializers.ContainsKey(typeof(T))) throw new Exception("There is no TypeSerializer for the type : " + typeof(T).Name);

            return _serializers[typeof(T)].ToString(item);
        }

        /// <summary>
        /// The class constraint excludes DateTime, bool and int as T, so among the registered types
        /// only string works here; the Type overload serves the others.
        /// </summary>
        public static T ToObject<T>(string stringValue) where T : class
        {
            if (!_serializers.ContainsKey(typeof(T))) throw new Exception("There is no TypeSerializer for the type : " + typeof(T).Name);

            return _serializers[typeof(T)].ToObject<T>(stringValue);
        }

        public static string ToString(object item, Type T)
        {
            if (!_serializers.ContainsKey(T)) throw new Exception("There is no TypeSerializer for the type : " + T.Name);

            return _serializers[T].ToString(item);
        }

        public static object ToObject(string stringValue,Type t)
        {
            if (!_serializers.ContainsKey(t)) throw new Exception("There is no TypeSerializer for the type : " + t.Name);

            return _serializers[t].ToObject(stringValue);
        }
    }

    public class DateTimeSerializer : TypeSerializerAbstract
    {

        public override string ToString(object item)
        {
            // The "o" round-trip pattern keeps full precision and the Kind marker (Z for UTC, an
            // offset for local), which RoundtripKind restores when parsing.
            return ((DateTime)item).ToString("o");
        }

        public override T ToObject<T>(string stringValue)
        {
            // as T yields the boxed DateTime only when T is object or an interface DateTime
            // implements; for other class types the result is null. BoolSerializer and
            // IntSerializer follow the same rule.
            return DateTime.Parse(stringValue, null, DateTimeStyles.RoundtripKind) as T;
        }

        public override object ToObject(string stringValue)
        {
            return DateTime.Parse(stringValue, null, DateTimeStyles.RoundtripKind);
        }
    }

    public class StringSerializer : TypeSerializerAbstract
    {

        public override string ToString(object item)
        {
            return (string)item;
        }

        public override T ToObject<T>(string stringValue)
        {
            return stringValue as T;
        }

        public override object ToObject(string stringValue)
        {
            return stringValue;
        }
    }

    public class BoolSerializer : TypeSerializerAbstract
    {

        public override string ToString(object item)
        {
            // bool.ToString gives "True" or "False", which bool.Parse reads back; Parse ignores
            // case and throws FormatException on other text.
            return item.ToString();
        }

        public override T ToObject<T>(string stringValue)
        {
            return bool.Parse(stringValue) as T;
        }

        public override object ToObject(string stringValue)
        {
            return bool.Parse(stringValue);
        }
    }

    public class IntSerializer : TypeSerializerAbstract
    {

        public override string ToString(object item)
        {
            return item.ToString();
        }

        public override T ToObject<T>(string stringValue)
        {
            // int.Parse throws FormatException for non-numeric text and OverflowException outside
            // the Int32 range.
            return int.Parse(stringValue) as T;
        }

        public override object ToObject(string stringValue)
        {
            return int.Parse(stringValue);
        }
    }
}
