/* Stand-in for the native FFmpegDecoderHelper library that HttpApiNetMedia's FFmpegDecoder calls;
 * the real one can't be had here. It exports the four functions that FFmpegDecoder.cs declares
 * and hands the work to Debian's libavcodec and libswscale. No global state: each handle holds
 * its own decoder. See README.md. */
#include <libavcodec/avcodec.h>
#include <libavutil/imgutils.h>
#include <libavutil/log.h>
#include <libswscale/swscale.h>
#include <stdint.h>
#include <stdlib.h>

/* BufferPointer of FFmpegDecoder.cs: IntPtr Pointer; uint Size (sequential). */
typedef struct {
    uint8_t *pointer;
    uint32_t size;
} BufferPointer;

typedef struct {
    AVCodecContext *context;
    AVPacket *packet;
    AVFrame *frame;
    struct SwsContext *scaler;
} Decoder;

/* Indexed by DecoderMediaType: Invalid, Mpeg4, H264, H263, Mpeg2, Jpeg, Mxpeg, H265, Vp8. */
static const enum AVCodecID codecs[] = {
    AV_CODEC_ID_NONE, AV_CODEC_ID_MPEG4, AV_CODEC_ID_H264, AV_CODEC_ID_H263, AV_CODEC_ID_MPEG2VIDEO,
    AV_CODEC_ID_MJPEG, AV_CODEC_ID_MXPEG, AV_CODEC_ID_HEVC, AV_CODEC_ID_VP8};

/* Indexed by DecodedFormatType: Invalid, Yuv420, Yuv422, Yuv444, Yv12, Rgb24, Rgba, Bgr24, Bgra. */
static const enum AVPixelFormat formats[] = {
    AV_PIX_FMT_NONE, AV_PIX_FMT_YUV420P, AV_PIX_FMT_YUV422P, AV_PIX_FMT_YUV444P, AV_PIX_FMT_YUV420P,
    AV_PIX_FMT_RGB24, AV_PIX_FMT_RGBA, AV_PIX_FMT_BGR24, AV_PIX_FMT_BGRA};
enum { FormatYv12 = 4, FormatCount = sizeof formats / sizeof *formats };

static void release(Decoder *d)
{
    avcodec_free_context(&d->context);
    av_packet_free(&d->packet);
    av_frame_free(&d->frame);
    sws_freeContext(d->scaler);
    d->scaler = NULL;
}

void *CreateDecoder_(void)
{
    return calloc(1, sizeof(Decoder));
}

void DestroyDecoder_(void *handle)
{
    if (handle) {
        release(handle);
        free(handle);
    }
}

/* May be called again on the same handle: the earlier decoder is dropped. */
void Initialize_(void *handle, unsigned int type)
{
    Decoder *d = handle;
    const AVCodec *codec = type < sizeof codecs / sizeof *codecs ? avcodec_find_decoder(codecs[type]) : NULL;
    av_log_set_level(AV_LOG_ERROR);
    release(d);
    if (!codec)
        return;
    d->context = avcodec_alloc_context3(codec);
    d->context->thread_count = 1;
    if (avcodec_open2(d->context, codec, NULL) < 0) {
        avcodec_free_context(&d->context);
        return;
    }
    d->packet = av_packet_alloc();
    d->frame = av_frame_alloc();
}

/* Decodes one access unit into dst in the format asked for, top-down with no row padding, at the
 * picture's size times sf, or dstX x dstY when both are given. Sets w, h and dst->size to what it
 * wrote; returns non-zero only when a picture was written. */
int Decode_(void *handle, BufferPointer *frame, unsigned int type, double sf, unsigned int dstX, unsigned int dstY,
            BufferPointer *dst, int *w, int *h)
{
    Decoder *d = handle;
    uint8_t *planes[4];
    int pitches[4], width, height, size;
    if (!d || !d->context || type == 0 || type >= FormatCount)
        return 0;
    d->packet->data = frame->pointer;
    d->packet->size = (int)frame->size;
    if (avcodec_send_packet(d->context, d->packet) < 0 || avcodec_receive_frame(d->context, d->frame) < 0)
        return 0;
    width = dstX && dstY ? (int)dstX : (int)(d->frame->width * (sf > 0 ? sf : 1));
    height = dstX && dstY ? (int)dstY : (int)(d->frame->height * (sf > 0 ? sf : 1));
    size = av_image_get_buffer_size(formats[type], width, height, 1);
    d->scaler = sws_getCachedContext(d->scaler, d->frame->width, d->frame->height, d->frame->format, width, height,
                                     formats[type], SWS_BILINEAR, NULL, NULL, NULL);
    if (size <= 0 || (uint32_t)size > dst->size || !d->scaler ||
        av_image_fill_arrays(planes, pitches, dst->pointer, formats[type], width, height, 1) < 0) {
        av_frame_unref(d->frame);
        return 0;
    }
    if (type == FormatYv12) {
        uint8_t *u = planes[1];
        planes[1] = planes[2];
        planes[2] = u;
    }
    sws_scale(d->scaler, (const uint8_t *const *)d->frame->data, d->frame->linesize, 0, d->frame->height, planes, pitches);
    av_frame_unref(d->frame);
    dst->size = (uint32_t)size;
    *w = width;
    *h = height;
    return 1;
}
