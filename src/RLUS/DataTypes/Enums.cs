/*
 * Codes for query comparators, resource types, slot scopes and act relationships.
 */
namespace RLUS.DataTypes.Enums
{
    public enum ComparatorCode
    {
        EQ,
        LT
    }

    public enum ResourceTypeCodes
    {
        ACT,
        FOLDER
    }

    public enum SlotScopeCode
    {
        Reference
    }

    public enum ActRelationshipCode
    {
        ParentAct
    }
}
