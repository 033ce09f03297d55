/*
 * The six request kinds: photo, document, status update, schedule confirm, tasks, video.
 */
namespace LORRERA {
    public enum CacheRequestType {
        Photo, Document, StatusUpdate, ScheduleConfirm, Tasks, Video
    }
}
