/*
 * Concrete files, folders and templates that keep their slot-backed values in one Properties
 * dictionary keyed by the PropertyNames constants, while Id, Parent, ItemType, Attributes, Data,
 * Creator, Items and OwnerType are plain auto-properties. Typed getters read through GetProperty,
 * which yields null for a missing key, and value-type getters turn that null into a default.
 */
using System;
using System.Collections.Generic;
using MinoTia.DocumentManagement;
using MinoTia.DocumentManagement.Metadata;

namespace DocumentManagement.ServiceAgent
{
    /// <summary>
    /// The part that files and folders share. The values that travel as RLUS slots live in Properties
    /// under their slot names, so that what is sent and what is read back are the same entries.
    /// </summary>
    public abstract class Item : IItem
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();

        public string Id { get; set; }
        public IFolder Parent { get; set; }
        public string ItemType { get; set; }
        public ItemAttributes Attributes { get; set; }

        public Dictionary<string, object> Properties
        {
            get { return _properties; }
        }

        public string Name
        {
            // Absent reads as null; an entry holding a non-string makes this cast throw
            // InvalidCastException.
            get { return (string)GetProperty(PropertyNames.Title); }
            set { _properties[PropertyNames.Title] = value; }
        }

        public DateTime CreationTime
        {
            // A missing entry reads as DateTime.MinValue, but the cast unboxes, so an entry of any
            // other type throws.
            get { return (DateTime)(GetProperty(PropertyNames.CreationTime) ?? DateTime.MinValue); }
            set { _properties[PropertyNames.CreationTime] = value; }
        }

        protected object GetProperty(string name)
        {
            object value;
            // On a missing key TryGetValue leaves value null, which is what every getter's
            // fallback relies on.
            _properties.TryGetValue(name, out value);
            return value;
        }
    }

    public class File : Item, IFile
    {
        public byte[] Data { get; set; }
        public string Creator { get; set; }

        public string DocumentType
        {
            get { return (string)GetProperty(PropertyNames.TypeCode); }
            set { Properties[PropertyNames.TypeCode] = value; }
        }

        public string Uri
        {
            get { return (string)GetProperty(PropertyNames.Uri); }
            set { Properties[PropertyNames.Uri] = value; }
        }

        public string ClassCode
        {
            get { return (string)GetProperty(PropertyNames.ClassCode); }
            set { Properties[PropertyNames.ClassCode] = value; }
        }

        public int Size
        {
            // Unboxing needs a boxed int exactly: an entry stored as a long throws, while an
            // absent entry reads 0.
            get { return (int)(GetProperty(PropertyNames.Size) ?? 0); }
            set { Properties[PropertyNames.Size] = value; }
        }
    }

    public class Template : File, ITemplate
    {
        public Template()
        {
            // Set in the constructor, so an object initializer's ItemType still overrides it; a
            // plain File starts with ItemType null.
            ItemType = "TEMPLATE";
        }
    }

    public class Folder : Item, IFolder
    {
        public Folder()
        {
            ItemType = "FOLDER";
        }

        public List<IItem> Items { get; set; }
        public RecordTargetType OwnerType { get; set; }

        public bool HasChildren
        {
            // A folder with no hasChildren entry reads as having no children.
            get { return (bool)(GetProperty(PropertyNames.HasChildren) ?? false); }
            set { Properties[PropertyNames.HasChildren] = value; }
        }

        public DateTime ModificationTime
        {
            get { return (DateTime)(GetProperty(PropertyNames.ModificationTime) ?? DateTime.MinValue); }
            set { Properties[PropertyNames.ModificationTime] = value; }
        }
    }
}
