/*
 * Resource type codes; only Unknown (0) and UserButton (101) are defined.
 */
namespace HttpApiNetWrapper.HttpApiObjects
{
    public enum ResourceType : int
    {
        Unknown = 0
        , UserButton = 101
    }
}
