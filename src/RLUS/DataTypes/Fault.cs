namespace RLUS.DataTypes.Fault
{
    /// <summary>The fault detail of a root folder created for a record target that has one already.</summary>
    public class RootFolderExists
    {
    }
}
