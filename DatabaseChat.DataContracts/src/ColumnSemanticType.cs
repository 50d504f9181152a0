/*
 * Lists column semantic categories; None is first, so it is the default.
 */
namespace DatabaseChat.DataContracts.Models;

public enum ColumnSemanticType
{
    None,
    All,
    Date,
    String,
    Other
}
