/*
 * Declares the video profile choices for the Agora SDK as an enum. Each member has an explicit
 * integer value and a Description attribute that gives its resolution, frame rate and bitrate as a
 * readable label. The enum's ToString returns only the member name, so the labels can be read only
 * through reflection on DescriptionAttribute.
 */
using System.ComponentModel;

namespace BRIRONO.Conference.Framework.ClientCommLib
{
    // See https://docs.agora.io/en/Interactive%20Broadcast/API%20Reference/operation_iOS/class_rteclivesessioneventdelegate.1377.html#attribute37_5057
    public class AgoraAPI
    {
        /// <summary>
        /// The values are neither contiguous nor in label order, and gaps such as 0, 2, 10, 12
        /// leave unused numbers. Casting an arbitrary int can therefore give a value that
        /// Enum.IsDefined rejects, and members must never be renumbered or listed by index.
        /// </summary>
        public enum VideoProfileType
        {
            [Description("160x120 @ 15fps (65kpbs)")]
            VIDEO_PROFILE_120P = 0,

            [Description("120x120 @ 15fps (50kpbs)")]
            VIDEO_PROFILE_120P_3 = 2,

            [Description("320x180 @ 15fps (140kpbs)")]
            VIDEO_PROFILE_180P = 10,

            [Description("180x180 @ 15fps (100kpbs)")]
            VIDEO_PROFILE_180P_3 = 12,

            [Description("240x180 @ 15fps (120kpbs)")]
            VIDEO_PROFILE_180P_4 = 13,

            [Description("320x240 @ 15fps (200kpbs)")]
            VIDEO_PROFILE_240P = 20,

            [Description("240x240 @ 15fps (140kpbs)")]
            VIDEO_PROFILE_240P_3 = 22,

            [Description("424x240 @ 15fps (220kpbs)")]
            VIDEO_PROFILE_240P_4 = 23,

            /// <summary>
            /// This is the only label marked as the default, but default(VideoProfileType) is 0,
            /// which is VIDEO_PROFILE_120P, not this member.
            /// </summary>
            [Description("640x360 @ 15fps (400kpbs) [Default]")]
            VIDEO_PROFILE_360P = 30,

            [Description("360x360 @ 15fps (260kpbs)")]
            VIDEO_PROFILE_360P_3 = 32,

            [Description("640x360 @ 30fps (600kpbs)")]
            VIDEO_PROFILE_360P_4 = 33,

            [Description("360x360 @ 30fps (400kpbs)")]
            VIDEO_PROFILE_360P_6 = 35,

            [Description("480x360 @ 15fps (320kpbs)")]
            VIDEO_PROFILE_360P_7 = 36,

            [Description("480x360 @ 30fps (490kpbs)")]
            VIDEO_PROFILE_360P_8 = 37,

            [Description("640x360 @ 15fps (800kpbs)")]
            VIDEO_PROFILE_360P_9 = 38,

            [Description("640x360 @ 24fps (800kpbs)")]
            VIDEO_PROFILE_360P_10 = 39,

            /// <summary>
            /// This member is numbered 100 although its label sits among the 360p profiles, so
            /// sorting by value places it after every 4K profile.
            /// </summary>
            [Description("640x360 @ 24fps (1000kpbs)")]
            VIDEO_PROFILE_360P_11 = 100,

            [Description("640x480 @ 15fps (500kpbs)")]
            VIDEO_PROFILE_480P = 40,

            [Description("480x480 @ 15fps (400kpbs)")]
            VIDEO_PROFILE_480P_3 = 42,

            [Description("640x480 @ 30fps (750kpbs)")]
            VIDEO_PROFILE_480P_4 = 43,

            [Description("480x480 @ 30fps (600kpbs)")]
            VIDEO_PROFILE_480P_6 = 45,

            [Description("848x480 @ 15fps (610kpbs)")]
            VIDEO_PROFILE_480P_8 = 47,

            [Description("848x480 @ 30fps (930kpbs)")]
            VIDEO_PROFILE_480P_9 = 48,

            [Description("1280x720 @ 15fps (1130kpbs)")]
            VIDEO_PROFILE_720P = 50,

            [Description("1280x720 @ 30fps (1710kpbs)")]
            VIDEO_PROFILE_720P_3 = 52,

            [Description("960x720 @ 15fps (910kpbs)")]
            VIDEO_PROFILE_720P_5 = 54,

            [Description("960x720 @ 30fps (1380kpbs)")]
            VIDEO_PROFILE_720P_6 = 55,

            [Description("1920x1080 @ 15fps (2080kpbs)")]
            VIDEO_PROFILE_1080P = 60,

            [Description("1920x1080 @ 30fps (3150kpbs)")]
            VIDEO_PROFILE_1080P_3 = 62,

            [Description("1920x1080 @ 60fps (4780kpbs)")]
            VIDEO_PROFILE_1080P_5 = 64,

            [Description("2560x1440 @ 30fps (4850kpbs)")]
            VIDEO_PROFILE_1440P = 66,

            [Description("2560x1440 @ 60fps (7350kpbs)")]
            VIDEO_PROFILE_1440P_2 = 67,

            [Description("3840x2160 @ 30fps (8910kpbs)")]
            VIDEO_PROFILE_4K = 70,

            [Description("3840x2160 @ 60fps (13500kpbs)")]
            VIDEO_PROFILE_4K_3 = 72,
        }
    }
}
