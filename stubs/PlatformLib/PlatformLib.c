/* Stand-in for PlatformLib, the native device library (the RIPE SDK) of the launch monitor unit.
 * The real library and unit can't be had here; this is written from its callers
 * (DalviRel.Security.Win RipeUnityInterface) and holds only the functions they call.
 * Struct layouts and enum values follow DalviRel.Security/RIPE.cs.
 * One simulated unit; events go to the callback from the library's own thread, in order.
 * Environment (read when needed): PLATFORMLIB_SERIAL, PLATFORMLIB_FW, PLATFORMLIB_FW_UPDATE,
 * PLATFORMLIB_BOX_NAME, PLATFORMLIB_BATTERY, PLATFORMLIB_CHARGING, PLATFORMLIB_AP_MODE,
 * PLATFORMLIB_SHOTS_FILE, PLATFORMLIB_SHOT_DELAY_MS, PLATFORMLIB_USERDATA_FILE, PLATFORMLIB_STATE_FILE. */
#define _GNU_SOURCE
#include <locale.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>

enum { OK = 0, ERR_OTHER = 1, ERR_STATE = 2 };
enum { EV_CONNECTED = 1, EV_STATUS = 3, EV_USERDATA = 4, EV_TRIGGER = 5, EV_SPEED = 6, EV_SPIN = 7,
       EV_DISCOVER = 8, EV_READY = 9, EV_OTA = 10, EV_FW_OK = 11, EV_FW_FAIL = 12 };
enum { C_ARM = 1, C_CHIP, C_CLUB, C_ALIGN, C_CLEARALIGN, C_DEFAULTCFG, C_SETTINGS, C_UPGRADE,
       C_ARM_UART = 20, C_DISARM, C_LEFT, C_RIGHT, C_AP, C_GETDATA, C_STOREDATA, C_NORMAL, C_PUTTING, C_UPGRADE_FW };

typedef struct { float totalSpeed, totalSpeedConfidence, horizontalAngle, horizontalAngleConfidence,
                 launchAngle, launchAngleConfidence; } RIPESpeedParamsType;
typedef struct { float backSpin, sideSpin, spinAxis, totalSpin, measurementConfidence; } RIPESpinParamsType;
typedef struct { float batteryPercent, boxRoll, boxTilt; uint32_t chargingState; int32_t isBoxInAPMode, rssiLevel; } RIPEBoxParamsType;
typedef struct { char boxIP[64], boxName[64], adapterIP[64], adapterName[64]; int32_t adapterType; } RIPECommBoxDataParamsType;
typedef struct { int32_t majorVer, minorVer; } RIPEVersion;
typedef struct { char boxSerialNumber[32]; RIPEVersion boxFWVersionInfo; } RIPEBoxStaticParamsType;
typedef struct { int32_t nodeToConfig; char SSID[64]; int32_t encryptionType; char password[64]; } RIPENetworkConfigType;
typedef void (*ripe_cb)(void *handle, int32_t event);
typedef struct { void *handle; ripe_cb ripeEventSharedFuncPtr; int32_t operationMode, generateFlightData; } RIPEInitType;
typedef struct Node { uint32_t id; RIPECommBoxDataParamsType data; struct Node *next; } Node;

#define QMAX 256
#define UD 1024
#define NODE_ID 1u
static Node g_node; /* static: node pointers handed out stay valid for the life of the process */
static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t cv = PTHREAD_COND_INITIALIZER;
static struct {
    uintptr_t gen; int inited, running; pthread_t th;
    void *uhandle; ripe_cb cb;
    struct { int32_t ev; long long due; } q[QMAX]; int qh, qn;
    int discovered, connecting, connected, ready, armed, lefty, chip, putting, align, ap_set, ap;
    long long arm_due; int fw_set; RIPEVersion fw;
    struct { RIPESpeedParamsType speed; RIPESpinParamsType spin; } shot; int has_shot;
    char shots_path[512]; long shots_used; long long shots_size, shots_ino;
    char pend[UD], stored[UD]; int pend_len, stored_len;
    RIPENetworkConfigType net_pending, net;
} g;

static long long now_ms(void) { struct timespec t; clock_gettime(CLOCK_MONOTONIC, &t); return t.tv_sec * 1000LL + t.tv_nsec / 1000000; }
static const char *env(const char *n, const char *d) { const char *v = getenv(n); return v && *v ? v : d; }
static float num(const char *s) { /* '.' decimals whatever the process locale */
    static locale_t c; if (!c) c = newlocale(LC_NUMERIC_MASK, "C", (locale_t)0);
    return c ? strtof_l(s, NULL, c) : strtof(s, NULL);
}
static int valid(void *h) { return g.inited && h && (uintptr_t)h == g.gen; }
static void push(int32_t ev, int delay) { /* lock held */
    if (g.qn == QMAX) return;
    int i = (g.qh + g.qn++) % QMAX; g.q[i].ev = ev; g.q[i].due = now_ms() + delay;
    pthread_cond_signal(&cv);
}
static int parse_ver(const char *s, RIPEVersion *v) { v->majorVer = v->minorVer = 0; return s && sscanf(s, "%d.%d", &v->majorVer, &v->minorVer) >= 1; }
static RIPEVersion cur_fw(void) { RIPEVersion v; if (g.fw_set) return g.fw; parse_ver(env("PLATFORMLIB_FW", "1.2"), &v); return v; }
static int update_ready(RIPEVersion *u) {
    RIPEVersion c = cur_fw();
    if (!parse_ver(getenv("PLATFORMLIB_FW_UPDATE"), u)) return 0;
    return u->majorVer > c.majorVer || (u->majorVer == c.majorVer && u->minorVer > c.minorVer);
}

static void dump_state(void) { /* lock held; lets a test see what reached the unit */
    const char *p = getenv("PLATFORMLIB_STATE_FILE"); FILE *f; RIPEVersion v = cur_fw();
    if (!p || !*p || !(f = fopen(p, "w"))) return;
    fprintf(f, "connected=%d\nready=%d\narmed=%d\nhanded=%s\nshotmode=%s\ngamemode=%s\nalignment=%d\napmode=%d\n"
               "ssid=%s\nencryption=%d\npassword=%s\nfw=%d.%d\n", g.connected, g.ready, g.armed,
            g.lefty ? "left" : "right", g.chip ? "chip" : "club", g.putting ? "putting" : "normal", g.align,
            g.ap_set ? g.ap : atoi(env("PLATFORMLIB_AP_MODE", "0")), g.net.SSID, g.net.encryptionType, g.net.password,
            v.majorVer, v.minorVer);
    fclose(f);
}

/* One shot line: name=value pairs named as the struct fields; confidences default to 1. */
static void parse_shot(char *line) {
    static const char *F[] = {"totalSpeed", "totalSpeedConfidence", "horizontalAngle", "horizontalAngleConfidence",
        "launchAngle", "launchAngleConfidence", "backSpin", "sideSpin", "spinAxis", "totalSpin", "measurementConfidence"};
    float *v = (float *)&g.shot; /* speed then spin: 11 floats */
    for (int i = 0; i < 11; i++) v[i] = strstr(F[i], "Confidence") ? 1 : 0;
    for (char *sv, *t = strtok_r(line, " \t\r\n", &sv); t; t = strtok_r(NULL, " \t\r\n", &sv)) {
        char *eq = strchr(t, '='); if (!eq) continue; *eq = 0;
        for (int i = 0; i < 11; i++) if (!strcmp(t, F[i])) v[i] = num(eq + 1);
    }
    g.has_shot = 1;
}

/* Takes the next unused shot line of PLATFORMLIB_SHOTS_FILE; 1 when one was taken. Lock held. */
static int take_shot(void) {
    const char *p = getenv("PLATFORMLIB_SHOTS_FILE"); struct stat st; FILE *f; char line[1024]; long n = 0;
    if (!p || !*p || stat(p, &st)) return 0;
    if (strcmp(p, g.shots_path) || (long long)st.st_ino != g.shots_ino || st.st_size < g.shots_size) {
        snprintf(g.shots_path, sizeof g.shots_path, "%s", p); g.shots_used = 0; g.shots_ino = st.st_ino;
    }
    long long prev = g.shots_size; g.shots_size = st.st_size;
    if (!(f = fopen(p, "r"))) return 0;
    while (fgets(line, sizeof line, f)) {
        int term = strchr(line, '\n') != NULL; char *h = strchr(line, '#'); if (h) *h = 0;
        if (strspn(line, " \t\r\n") == strlen(line)) continue;
        if (n++ < g.shots_used) continue;
        /* an unterminated last line may still be being written: take it once the file is unchanged */
        if (!term && prev != st.st_size) break;
        fclose(f); g.shots_used++; parse_shot(line); return 1;
    }
    fclose(f); return 0;
}

static void *worker(void *arg) {
    (void)arg;
    pthread_mutex_lock(&mu);
    while (g.running && pthread_equal(g.th, pthread_self())) { /* until stopped or replaced */
        long long now = now_ms();
        if (g.qn && g.q[g.qh].due <= now) {
            int32_t ev = g.q[g.qh].ev; g.qh = (g.qh + 1) % QMAX; g.qn--;
            if (ev == EV_CONNECTED) { g.connected = 1; g.connecting = 0; dump_state(); }
            else if (ev == EV_READY) { g.ready = 1; dump_state(); }
            else if (ev == EV_DISCOVER) g.discovered = 1;
            ripe_cb cb = g.cb; void *uh = g.uhandle;
            pthread_mutex_unlock(&mu);          /* the handler may call back into the library */
            if (cb) cb(uh, ev);
            pthread_mutex_lock(&mu);
            continue;
        }
        if (g.armed && !g.qn && now >= g.arm_due && take_shot()) {
            g.armed = 0; push(EV_TRIGGER, 0); push(EV_SPEED, 0); push(EV_SPIN, 0); dump_state();
            continue;
        }
        long long wait = g.qn ? g.q[g.qh].due - now : 50; if (wait > 50) wait = 50; if (wait < 1) wait = 1;
        struct timespec ts; clock_gettime(CLOCK_REALTIME, &ts);
        ts.tv_nsec += wait * 1000000; ts.tv_sec += ts.tv_nsec / 1000000000; ts.tv_nsec %= 1000000000;
        pthread_cond_timedwait(&cv, &mu, &ts);
    }
    pthread_mutex_unlock(&mu);
    return NULL;
}

static void stop_worker(void) { /* lock held on entry and exit */
    if (!g.running) return;
    g.running = 0; pthread_cond_broadcast(&cv);
    pthread_t th = g.th;
    if (pthread_equal(th, pthread_self())) { pthread_detach(th); return; } /* stopped from inside a callback */
    pthread_mutex_unlock(&mu); pthread_join(th, NULL); pthread_mutex_lock(&mu);
}

static void reset_unit(void) { /* lock held */
    uintptr_t gen = g.gen; int inited = g.inited;
    memset(&g, 0, sizeof g); g.gen = gen; g.inited = inited;
}

/* Lock, check the handle (bad: ERR_OTHER, state: ERR_STATE), run the body when OK, unlock. */
#define API(bad, state, body) { pthread_mutex_lock(&mu); \
    int r = !valid(h) || (bad) ? ERR_OTHER : (state) ? ERR_STATE : OK; if (r == OK) { body; } \
    pthread_mutex_unlock(&mu); return r; }

int32_t RIPEInit(void **hnd, RIPEInitType *init) {
    if (!hnd || !init || !init->ripeEventSharedFuncPtr) return ERR_OTHER;
    pthread_mutex_lock(&mu);
    stop_worker();                              /* a new Init replaces any earlier one */
    reset_unit();
    g.gen++; g.inited = 1; g.uhandle = init->handle; g.cb = init->ripeEventSharedFuncPtr;
    const char *p = getenv("PLATFORMLIB_USERDATA_FILE"); FILE *f;
    if (p && *p && (f = fopen(p, "rb"))) { g.stored_len = (int)fread(g.stored, 1, UD, f); fclose(f); }
    *hnd = (void *)g.gen;
    pthread_mutex_unlock(&mu);
    return OK;
}

int32_t RIPEStart(void *h) API(0, 0,
    if (!g.running) { if (pthread_create(&g.th, NULL, worker, NULL)) r = ERR_OTHER; else g.running = 1; })


int32_t RIPEStop(void *h) API(0, 0, stop_worker())
int32_t RIPEDeInit(void *h) API(0, 0, stop_worker(); reset_unit(); g.inited = 0; g.gen++)

int32_t RIPEDiscover(void *h) API(0, 0,
    memset(&g_node, 0, sizeof g_node); g_node.id = NODE_ID;
    snprintf(g_node.data.boxName, 64, "%s", env("PLATFORMLIB_BOX_NAME", "RIPE-StandIn"));
    strcpy(g_node.data.boxIP, "127.0.0.1"); strcpy(g_node.data.adapterIP, "127.0.0.1");
    strcpy(g_node.data.adapterName, "lo"); g_node.data.adapterType = 1;
    push(EV_DISCOVER, 50))                      /* a scan takes a moment */

int32_t RIPEGetDiscoveredBoxList(void *h, Node **head) API(!head, 0, *head = g.discovered ? &g_node : NULL)

void RIPEGetBoxData(Node *n, RIPECommBoxDataParamsType *d) { if (n && d) *d = n->data; }
uint32_t RIPEGetBoxNodeID(Node *n) { return n ? n->id : 0; }
Node *RIPEGetNextNode(Node *n) { return n ? n->next : NULL; }
int32_t RIPEIsNodeNULL(Node *n) { return n == NULL; }

int32_t RIPEBoxConnect(void *h, uint32_t id) API(!g.discovered || id != NODE_ID, g.connecting || g.connected,
    RIPEVersion u; g.connecting = 1; push(EV_CONNECTED, 0); push(EV_STATUS, 0); push(EV_READY, 0);
    if (update_ready(&u)) push(EV_OTA, 0))

static int command(int32_t cmd) { /* lock held, unit ready */
    RIPEVersion u; const char *p; FILE *f;
    switch (cmd) {
    case C_ARM: case C_ARM_UART:
        if (!g.armed) g.arm_due = now_ms() + atoi(env("PLATFORMLIB_SHOT_DELAY_MS", "100"));
        g.armed = 1; break;
    case C_DISARM: g.armed = 0; break;
    case C_CHIP: case C_CLUB: g.chip = cmd == C_CHIP; break;
    case C_ALIGN: case C_CLEARALIGN: g.align = cmd == C_ALIGN; break;
    case C_LEFT: case C_RIGHT: g.lefty = cmd == C_LEFT; break;
    case C_NORMAL: case C_PUTTING: g.putting = cmd == C_PUTTING; break;
    case C_DEFAULTCFG: memset(&g.net, 0, sizeof g.net); memset(&g.net_pending, 0, sizeof g.net); g.ap_set = 0; break;
    case C_SETTINGS: g.net = g.net_pending; g.ap_set = 1; g.ap = 0; push(EV_STATUS, 0); break;
    case C_AP: g.ap_set = 1; g.ap = 1; push(EV_STATUS, 0); break;
    case C_UPGRADE: case C_UPGRADE_FW:
        if (update_ready(&u)) { g.fw = u; g.fw_set = 1; push(EV_FW_OK, 0); } else push(EV_FW_FAIL, 0);
        break;
    case C_GETDATA: push(EV_USERDATA, 0); break;
    case C_STOREDATA:
        memcpy(g.stored, g.pend, UD); g.stored_len = g.pend_len;
        if ((p = getenv("PLATFORMLIB_USERDATA_FILE")) && *p && (f = fopen(p, "wb"))) { fwrite(g.stored, 1, g.stored_len, f); fclose(f); }
        break;
    default: return ERR_OTHER;
    }
    dump_state(); return OK;
}
int32_t RIPESendBoxCommand(void *h, int32_t cmd) API(0, !g.ready, r = command(cmd))

/* The caller's buffer carries no length: read up to the first NUL, at most 1024 bytes. */
int32_t RIPEBoxSetUserPersistentData(void *h, const char *data, uint32_t accessKey) API(!data, !g.ready,
    (void)accessKey; memset(g.pend, 0, UD);
    for (g.pend_len = 0; g.pend_len < UD && data[g.pend_len]; g.pend_len++) g.pend[g.pend_len] = data[g.pend_len])
int32_t RIPEBoxGetUserPersistentData(void *h, char *buf) API(!buf, !g.connected,
    memset(buf, 0, UD); memcpy(buf, g.stored, g.stored_len))
int32_t RIPEBoxSetNetworkConfig(void *h, const RIPENetworkConfigType *c) API(!c, !g.ready,
    g.net_pending = *c; g.net_pending.SSID[63] = g.net_pending.password[63] = 0)

int32_t RIPEGetSDKVersionInfo(void *h, RIPEVersion *v) { (void)h; if (!v) return ERR_OTHER; v->majorVer = 2; v->minorVer = 0; return OK; }

int32_t RIPEGetBoxStaticData(void *h, RIPEBoxStaticParamsType *s) API(!s, !g.connected,
    memset(s, 0, sizeof *s); s->boxFWVersionInfo = cur_fw();
    snprintf(s->boxSerialNumber, sizeof s->boxSerialNumber, "%s", env("PLATFORMLIB_SERIAL", "REE321123456")))
int32_t RIPEGetBoxStatusData(void *h, RIPEBoxParamsType *b) API(!b, !g.connected,
    memset(b, 0, sizeof *b); b->batteryPercent = num(env("PLATFORMLIB_BATTERY", "85"));
    b->chargingState = (uint32_t)atoi(env("PLATFORMLIB_CHARGING", "0"));
    b->isBoxInAPMode = g.ap_set ? g.ap : atoi(env("PLATFORMLIB_AP_MODE", "0")); b->rssiLevel = -45)
int32_t RIPEGetSpeedReadyData(void *h, RIPESpeedParamsType *s) API(!s, !g.has_shot, *s = g.shot.speed)
int32_t RIPEGetSpinReadyData(void *h, RIPESpinParamsType *s) API(!s, !g.has_shot, *s = g.shot.spin)
