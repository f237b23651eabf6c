/*
 * Lists video and recording event kinds numbered 0 to 8 in order, plus All with 15.
 */
namespace HttpApiNetWrapper.HttpApiObjects
{
    public enum EventKind : int
    {
        VideoLost           = 0,
        VideoRestored,
        VideoStarted        ,
        VideoStopped        ,
        VideoMotionStarted  ,
        VideoMotion         ,
        VideoMotionStopped  ,
        RecordingError      ,
        RecordingRecovered  ,

        All = 0x0F,
    }
}
