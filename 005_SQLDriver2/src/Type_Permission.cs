/*
 * Declares three enum values, in order: objects, type, parameters.
 */
namespace SQLDriver2
{
    public enum Type_Permission
    {
        objects,
        type,
        parameters,
    }
}
