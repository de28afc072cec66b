using System;
using System.Collections.Generic;
using MinoTia.DocumentManagement.Metadata;

namespace MinoTia.DocumentManagement
{
    public interface IItem
    {
        string Id { get; set; }
        string Name { get; set; }
        IFolder Parent { get; set; }
        Dictionary<string, object> Properties { get; }
        DateTime CreationTime { get; set; }
        string ItemType { get; set; }
        ItemAttributes Attributes { get; set; }
    }

    public interface IFile : IItem
    {
        byte[] Data { get; set; }
        string DocumentType { get; set; }
        string Uri { get; set; }
        string ClassCode { get; set; }
        int Size { get; set; }
        string Creator { get; set; }
    }

    public interface IFolder : IItem
    {
        /// <summary>The folder's content; null until it is loaded.</summary>
        List<IItem> Items { get; set; }
        bool HasChildren { get; set; }
        RecordTargetType OwnerType { get; set; }
        DateTime ModificationTime { get; set; }
    }

    public interface ITemplate : IFile
    {
    }

    /// <summary>The owner of a folder tree. The names are the resource keys of the root folders' titles.</summary>
    public enum RecordTargetType
    {
        Patient,
        Organization,
        User
    }

    public enum OverWriteOption
    {
        Yes,
        No,
        YesToAll,
        NoToAll
    }

    public delegate OverWriteOption OverWriteDelegate(IItem source, IItem dest);

    /// <summary>The names under which the items keep, in their Properties, the values that travel as RLUS slots.</summary>
    public class PropertyNames
    {
        public const string Title = "title";
        public const string CreationTime = "creationTime";
        public const string ModificationTime = "modificationTime";
        public const string HasChildren = "hasChildren";
        public const string TypeCode = "typeCode";
        public const string Uri = "uri";
        public const string ClassCode = "classCode";
        public const string Size = "size";
    }
}
