/*
 * Stream packet types for the Type field of Header1; Vca follows Video as 19.
 */
namespace HttpApiNetWrapper.HttpApiObjects
{
    public enum SampleType : uint
    {
        Video = 18
        , Vca = Video + 1

    } // SampleType
}
