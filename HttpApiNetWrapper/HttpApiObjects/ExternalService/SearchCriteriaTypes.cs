/*
 * Value types a search criterion can declare, numbered 0 to 7, from plain strings to images and
 * objects.
 */
namespace HttpApiNetWrapper.HttpApiObjects.ExternalService
{
    public enum SearchCriteriaTypes : int
    {
        String = 0
        , StringList = 1
        , DateTime = 2
        , ChannelResourceId = 3
        , ChannelTitle = 4
        , Image = 5
        , Object = 6
        , Uint = 7

    }
}
