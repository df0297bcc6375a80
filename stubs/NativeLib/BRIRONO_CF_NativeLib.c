/*
 * STAND-IN for the native video engine library (BRIRONO_CF_NativeLib), a wrapper of a video SDK
 * that can't be had here. It exports the functions BrironoCFApi.CAPI declares and keeps them
 * plain: no video, no audio, no window. Rooms are folders under the temp dir (one file per uid),
 * shared by every engine on this machine; while in a room, a thread reports the other uids that
 * join (OnUserJoined) and, about once a second, OnAgoraStats; when its own uid file is removed
 * from outside, it leaves the room and reports OnLeave (Leave_BrironoCF itself reports nothing).
 * Build: gcc -shared -fPIC -o libBRIRONO_CF_NativeLib.so BRIRONO_CF_NativeLib.c -lpthread
 * A C# bool is a 4-byte int here; strings are UTF-8.
 */
#include <dirent.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

/* The order of the callbacks BrironoCFApi registers. */
typedef void (*OnMsgFn)(const char *msg);
typedef void (*OnVoidFn)(void);
typedef void (*OnStatsFn)(int users, int callSec, int rxBytes, int txBytes);
typedef void (*OnUserJoinedFn)(int uid);
enum { CB_ERROR, CB_LEAVE, CB_MSG, CB_STATS, CB_WARNING, CB_USER_JOINED, CB_UPDATE_GUI, CB_DRAW_NO_VIDEO, CB_COUNT };

enum { ERR_INVALID_ARGUMENT = 2, ERR_NOT_INITIALIZED = 7, ERR_INVALID_APP_ID = 101 };

#define MAX_SEEN 256

typedef struct {
    void *callbacks[CB_COUNT];
    int initialized;
    int uid;
    int preview;
    double speakerVolume;
    int micMuted;
    int localVideoMuted;
    int screenShared;
    char *videoDevice;
    char *speakerDevice;
    char *micDevice;
    pthread_mutex_t lock;
    /* Changed on every join and leave; a room thread stops once it no longer matches. */
    unsigned generation;
    char roomDir[1024];
    int inRoom;
} Engine;

typedef struct {
    Engine *e;
    unsigned generation;
    char roomDir[1024];
    int uid;
} RoomWatch;

static const char *RoomsRoot(void)
{
    static char root[512];
    const char *tmp = getenv("TMPDIR");
    snprintf(root, sizeof root, "%s/BRIRONO_CF_rooms", tmp && *tmp ? tmp : "/tmp");
    return root;
}

static int StillInRoom(RoomWatch *w)
{
    pthread_mutex_lock(&w->e->lock);
    int same = w->e->generation == w->generation;
    pthread_mutex_unlock(&w->e->lock);
    return same;
}

/* Leaves the room, if in one; the caller holds e->lock. */
static void LeaveRoom(Engine *e)
{
    if (e->inRoom) {
        char own[1100];
        snprintf(own, sizeof own, "%s/%d", e->roomDir, e->uid);
        unlink(own);
        rmdir(e->roomDir);
        e->inRoom = 0;
        e->generation++;
    }
}

/* True once, when the room was lost from outside (the own uid file was not listed) and is now
 * left; a leave asked for through Leave_BrironoCF changes the generation first and is never taken
 * for it. */
static int RoomLost(RoomWatch *w, int ownListed)
{
    pthread_mutex_lock(&w->e->lock);
    int lost = w->e->generation == w->generation && !ownListed;
    if (lost)
        LeaveRoom(w->e);
    pthread_mutex_unlock(&w->e->lock);
    return lost;
}

static void *WatchRoom(void *arg)
{
    RoomWatch *w = arg;
    int seen[MAX_SEEN], nSeen = 0, tick = 0;
    time_t start = time(NULL);
    while (StillInRoom(w)) {
        int users = 0, ownListed = 0;
        DIR *d = opendir(w->roomDir);
        struct dirent *de;
        while (d && (de = readdir(d)) != NULL) {
            if (de->d_name[0] == '.')
                continue;
            int uid = atoi(de->d_name), known = 0;
            users++;
            ownListed |= uid == w->uid;
            for (int i = 0; i < nSeen; i++)
                known |= seen[i] == uid;
            if (uid == w->uid || known || nSeen == MAX_SEEN)
                continue;
            seen[nSeen++] = uid;
            if (w->e->callbacks[CB_USER_JOINED] && StillInRoom(w))
                ((OnUserJoinedFn)w->e->callbacks[CB_USER_JOINED])(uid);
        }
        if (d)
            closedir(d);
        if (++tick % 10 == 0 && w->e->callbacks[CB_STATS] && StillInRoom(w))
            ((OnStatsFn)w->e->callbacks[CB_STATS])(users, (int)(time(NULL) - start), 0, 0);
        if (RoomLost(w, ownListed) && w->e->callbacks[CB_LEAVE])
            ((OnVoidFn)w->e->callbacks[CB_LEAVE])();
        usleep(100 * 1000);
    }
    free(w);
    return NULL;
}

static char *DupOrNull(const char *s)
{
    return s ? strdup(s) : NULL;
}

void *CreateBrironoCF(int apiType, void **pAppCallbacks, int appCallbacksLen)
{
    (void)apiType;
    Engine *e = calloc(1, sizeof *e);
    for (int i = 0; i < appCallbacksLen && i < CB_COUNT; i++)
        e->callbacks[i] = pAppCallbacks[i];
    pthread_mutex_init(&e->lock, NULL);
    e->speakerVolume = 100;
    return e;
}

int InitAgora_BrironoCF(Engine *e, const char *svcApiKey, double previewMaxW, double previewMaxH,
    int previewMaxWIsPx, int previewMaxHIsPx)
{
    (void)previewMaxW; (void)previewMaxH; (void)previewMaxWIsPx; (void)previewMaxHIsPx;
    if (svcApiKey == NULL || *svcApiKey == '\0')
        return ERR_INVALID_APP_ID;
    e->initialized = 1;
    return 0;
}

int IsConnected_BrironoCF(Engine *e) { return e->initialized; }

void SetUid_BrironoCF(Engine *e, int uid) { e->uid = uid; }

void Leave_BrironoCF(Engine *e)
{
    pthread_mutex_lock(&e->lock);
    LeaveRoom(e);
    pthread_mutex_unlock(&e->lock);
}

int JoinRoom_BrironoCF(Engine *e, void *renderWnd, const char *name, const char *info, const char *pw,
    const char *encrMode, int agoraProfile, int swapWH)
{
    (void)renderWnd; (void)info; (void)pw; (void)encrMode; (void)agoraProfile; (void)swapWH;
    if (!e->initialized)
        return ERR_NOT_INITIALIZED;
    if (name == NULL || *name == '\0' || strchr(name, '/') != NULL)
        return ERR_INVALID_ARGUMENT;
    Leave_BrironoCF(e);

    RoomWatch *w = calloc(1, sizeof *w);
    pthread_mutex_lock(&e->lock);
    mkdir(RoomsRoot(), 0777);
    snprintf(e->roomDir, sizeof e->roomDir, "%s/%s", RoomsRoot(), name);
    mkdir(e->roomDir, 0777);
    char own[1100];
    snprintf(own, sizeof own, "%s/%d", e->roomDir, e->uid);
    FILE *f = fopen(own, "w");
    if (f)
        fclose(f);
    e->inRoom = 1;
    w->e = e;
    w->generation = ++e->generation;
    w->uid = e->uid;
    strcpy(w->roomDir, e->roomDir);
    pthread_mutex_unlock(&e->lock);

    pthread_t t;
    pthread_create(&t, NULL, WatchRoom, w);
    pthread_detach(t);
    return 0;
}

void DoOnLeaveTasks_BrironoCF(Engine *e) { (void)e; }

int SetPreview_BrironoCF(Engine *e, int on) { e->preview = on != 0; return 1; }
int IsPreviewEnabled_BrironoCF(Engine *e) { return e->preview; }

void SetSpeakerVolume_BrironoCF(Engine *e, double perc) { e->speakerVolume = perc; }
double GetSpeakerVolume_BrironoCF(Engine *e) { return e->speakerVolume; }

void MuteMic_BrironoCF(Engine *e, int v) { e->micMuted = v != 0; }
int IsMicMuted_BrironoCF(Engine *e) { return e->micMuted; }

void MuteLocalVideo_BrironoCF(Engine *e, int v) { e->localVideoMuted = v != 0; }
int IsLocalVideoMuted_BrironoCF(Engine *e) { return e->localVideoMuted; }

int ShareScreen_BrironoCF(Engine *e, void *captureWnd) { (void)captureWnd; e->screenShared = 1; return 0; }

int IsScreenShared_BrironoCF(Engine *e)
{
    const char *v = e->videoDevice;
    return e->screenShared || (v && (strcmp(v, "primon") == 0 || strcmp(v, "scr") == 0));
}

void *MemAlloc(int size) { return malloc(size); }
void MemFree(void *m) { free(m); }

/* A NULL-terminated array of MemAlloc'd strings: id, then name, for each device. */
static char **DeviceList(const char *id, const char *name)
{
    char **list = MemAlloc(3 * sizeof *list);
    list[0] = strcpy(MemAlloc(strlen(id) + 1), id);
    list[1] = strcpy(MemAlloc(strlen(name) + 1), name);
    list[2] = NULL;
    return list;
}

char **Util_GetAllVideoDevicesBrironoCF(void) { return DeviceList("stub-cam-0", "Stand-in Camera"); }
char **Util_GetAllSpeakerDevicesBrironoCF(void) { return DeviceList("stub-spk-0", "Stand-in Speaker"); }
char **Util_GetAllMicDevicesBrironoCF(void) { return DeviceList("stub-mic-0", "Stand-in Microphone"); }

char **GetAllVideoDevices_BrironoCF(Engine *e) { (void)e; return Util_GetAllVideoDevicesBrironoCF(); }
char **GetAllSpeakerDevices_BrironoCF(Engine *e) { (void)e; return Util_GetAllSpeakerDevicesBrironoCF(); }
char **GetAllMicDevices_BrironoCF(Engine *e) { (void)e; return Util_GetAllMicDevicesBrironoCF(); }

const char *GetCurrentVideoDeviceId_BrironoCF(Engine *e) { return e->videoDevice; }

static int SetDevice(char **slot, const char *v)
{
    free(*slot);
    *slot = DupOrNull(v);
    return 0;
}

int SetVideoDeviceById_BrironoCF(Engine *e, const char *v) { return SetDevice(&e->videoDevice, v); }
int SetSpeakerDeviceById_BrironoCF(Engine *e, const char *v) { return SetDevice(&e->speakerDevice, v); }
int SetMicDeviceById_BrironoCF(Engine *e, const char *v) { return SetDevice(&e->micDevice, v); }
