/* Stand-in for Steam's native library (steam_api64), for the flat entry points the co-op calls directly: the newer
 * networking's messages to a Steam id (ISteamNetworkingMessages) and the relay network's ping locations
 * (ISteamNetworkingUtils). Built by stubs/Steam/Steam.csproj into libsteam_api64.so beside the host.
 *
 * The process is the Steam user of Client.cs (STEAM_STANDIN_ID and STEAM_STANDIN_NAME; without both the interfaces
 * are missing). Its ping location is STEAM_STANDIN_PING: the relays it reaches and its round trip to each, as
 * "pop=ms,pop=ms" (for example "fra=20,ams=25"). Messages travel over loopback UDP, each process's port kept in
 * <STEAM_STANDIN_DIR>/net/<Steam id>.<process id>, and go through the relays as Steam's do: where the two sides' ping
 * locations share no relay they don't arrive. Sessions behave as Steam's: sending to a user opens a session (and
 * accepts theirs); a user's messages wait unread until this side accepts their session; closing a session ends it and
 * tells the peer; a session not connected within the initial timeout, or silent for the connected timeout, fails. */
#include <arpa/inet.h>
#include <dirent.h>
#include <errno.h>
#include <netinet/in.h>
#include <pthread.h>
#include <signal.h>
#include <stdbool.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <sys/time.h>
#include <time.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))

/* SteamNetworkingIdentity: type 16 is a Steam id, held in the first 8 bytes of the union. */
typedef struct { int32_t type; int32_t size; uint64_t steam_id; uint8_t rest[120]; } Identity;

/* SteamNetworkingMessage_t, field for field. */
typedef struct Message Message;
struct Message {
    void *data;
    int32_t size;
    uint32_t conn;
    Identity peer;
    int64_t conn_user_data;
    int64_t usec_received;
    int64_t number;
    void (*free_data)(Message *);
    void (*release)(Message *);
    int32_t channel;
    int32_t flags;
    int64_t user_data;
    uint16_t lane;
    Message *next; /* this library's queue */
};
_Static_assert(sizeof(Identity) == 136, "SteamNetworkingIdentity");
_Static_assert(offsetof(Message, peer) == 16 && offsetof(Message, flags) == 196, "SteamNetworkingMessage_t");

enum { StateNone = 0, StateConnecting = 1, StateConnected = 3, StateClosedByPeer = 4, StateProblem = 5 };
enum { ResultOk = 1, ResultFail = 2, ResultNoConnection = 3, ResultInvalidParam = 8 };
enum { EndAppGeneric = 1000, EndTimeout = 4001 };
enum { ConfigSendBuffer = 9, ConfigTimeoutInitial = 24, ConfigTimeoutConnected = 25 };
enum { IdentitySteamId = 16, SendReliable = 8, SendAutoRestartBrokenSession = 32 };
enum { MaxMessage = 512 * 1024, Fragment = 60000, MaxSessions = 64, MaxHeld = 1024, LocationBytes = 512 };

/* A datagram: kind, sender, channel, flags, fragment index and count, the message's size; then the bytes. */
typedef struct __attribute__((packed)) {
    uint8_t kind; /* 'D' data, 'A' session accepted, 'C' session closed, 'K' keeping the session alive */
    uint64_t from;
    int32_t channel, flags;
    uint16_t index, count;
    uint32_t total;
} Header;

typedef struct {
    uint64_t peer;
    int state, end_reason;
    bool accepted;
    double started, heard, sent;
    uint8_t *partial; /* a message arriving in fragments */
    uint32_t partial_size, partial_got;
    uint16_t partial_next;
    int held;
} Session;

typedef struct { uint64_t id; int port; char location[LocationBytes]; double read_at; } Peer;

static pthread_once_t once = PTHREAD_ONCE_INIT;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static bool running, relay_started;
static uint64_t self_id;
static char root[1024], net_file[1200], location[LocationBytes];
static int sock = -1;
static double relay_at;
static int timeout_initial_ms = 10000, timeout_connected_ms = 10000, send_buffer = 512 * 1024;
static Session sessions[MaxSessions];
static Peer peers[MaxSessions];
static Message *queue_head, *queue_tail;
static int64_t next_number = 1;
static uint8_t messages_interface, utils_interface; /* what the interface pointers point at */

static double now_s(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec + t.tv_nsec / 1e9;
}

/* ---- ping locations: "pop=ms,pop=ms"; the estimate between two is the best relay both reach ---- */

static bool parse_location(const char *text, char pops[][8], int *ms, int *count)
{
    *count = 0;
    if (!text || !*text) return false;
    while (*text && *count < 32) {
        int len = 0, value = 0, digits = 0;
        while (text[len] && text[len] != '=' && len < 7) len++;
        if (len == 0 || text[len] != '=') return false;
        memcpy(pops[*count], text, len);
        pops[*count][len] = 0;
        text += len + 1;
        while (*text >= '0' && *text <= '9') { value = value * 10 + (*text++ - '0'); digits++; }
        if (digits == 0 || (*text && *text != ',')) return false;
        if (*text == ',') text++;
        ms[(*count)++] = value;
    }
    return *count > 0 && !*text;
}

/* The best round trip between two locations, through a relay both reach, and that relay; -1 when there is none. */
static int estimate(const char *a, const char *b, char *pop)
{
    char pa[32][8], pb[32][8];
    int ma[32], mb[32], na, nb, best = -1;
    if (!parse_location(a, pa, ma, &na) || !parse_location(b, pb, mb, &nb)) return -1;
    for (int i = 0; i < na; i++)
        for (int j = 0; j < nb; j++)
            if (strcmp(pa[i], pb[j]) == 0 && (best < 0 || ma[i] + mb[j] < best)) {
                best = ma[i] + mb[j];
                if (pop) strcpy(pop, pa[i]);
            }
    return best;
}

/* ---- peers: their port and location, read again after a second so a restarted process is found ---- */

static Peer *peer_of(uint64_t id)
{
    double now = now_s();
    Peer *slot = NULL;
    for (int i = 0; i < MaxSessions; i++) {
        if (peers[i].id == id) { slot = &peers[i]; break; }
        if (!slot && peers[i].id == 0) slot = &peers[i];
    }
    if (!slot) slot = &peers[id % MaxSessions];
    if (slot->id == id && now - slot->read_at < 1.0) return slot;
    memset(slot, 0, sizeof *slot);
    slot->id = id;
    slot->read_at = now;
    /* A user signed in from more than one process is the process that signed in last. */
    char folder[1100], path[1400], prefix[32];
    snprintf(folder, sizeof folder, "%s/net", root);
    snprintf(prefix, sizeof prefix, "%llu.", (unsigned long long)id);
    DIR *dir = opendir(folder);
    time_t newest = 0;
    for (struct dirent *e; dir && (e = readdir(dir));) {
        struct stat st;
        int port = 0, pid = 0;
        char where[LocationBytes] = "";
        snprintf(path, sizeof path, "%s/%s", folder, e->d_name);
        if (strncmp(e->d_name, prefix, strlen(prefix)) != 0 || strstr(e->d_name, ".tmp") || stat(path, &st) != 0
            || (slot->port && st.st_mtime < newest)) continue;
        FILE *f = fopen(path, "r");
        if (!f) continue;
        if (fscanf(f, "%d %d %511s", &port, &pid, where) == 3 && kill(pid, 0) == 0) {
            newest = st.st_mtime;
            slot->port = port;
            snprintf(slot->location, LocationBytes, "%s", strcmp(where, "-") == 0 ? "" : where);
        }
        fclose(f);
    }
    if (dir) closedir(dir);
    return slot;
}

/* A datagram goes out only through a relay both sides reach. */
static void transmit(uint64_t to, char kind, int channel, int flags, const uint8_t *data, uint32_t size)
{
    Peer *peer = peer_of(to);
    if (!peer->port || estimate(location, peer->location, NULL) < 0) return;
    struct sockaddr_in address = { .sin_family = AF_INET, .sin_port = htons(peer->port) };
    address.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    uint16_t count = size == 0 ? 1 : (uint16_t)((size + Fragment - 1) / Fragment);
    static uint8_t datagram[sizeof(Header) + Fragment];
    for (uint16_t i = 0; i < count; i++) {
        uint32_t part = size - i * Fragment < Fragment ? size - i * Fragment : Fragment;
        Header h = { (uint8_t)kind, self_id, channel, flags, i, count, size };
        memcpy(datagram, &h, sizeof h);
        if (part) memcpy(datagram + sizeof h, data + (size_t)i * Fragment, part);
        sendto(sock, datagram, sizeof h + part, 0, (struct sockaddr *)&address, sizeof address);
    }
}

/* ---- sessions (under the lock) ---- */

static Session *find(uint64_t peer)
{
    for (int i = 0; i < MaxSessions; i++)
        if (sessions[i].state != StateNone && sessions[i].peer == peer) return &sessions[i];
    return NULL;
}

static void drop_messages(uint64_t peer)
{
    Message **at = &queue_head;
    queue_tail = NULL;
    while (*at) {
        if ((*at)->peer.steam_id == peer) {
            Message *gone = *at;
            *at = gone->next;
            free(gone);
        } else {
            queue_tail = *at;
            at = &(*at)->next;
        }
    }
}

static void end(Session *s)
{
    drop_messages(s->peer);
    free(s->partial);
    memset(s, 0, sizeof *s);
}

static Session *open_session(uint64_t peer, bool accepted)
{
    for (int i = 0; i < MaxSessions; i++)
        if (sessions[i].state == StateNone) {
            Session *s = &sessions[i];
            memset(s, 0, sizeof *s);
            s->peer = peer;
            s->state = StateConnecting;
            s->accepted = accepted;
            s->started = now_s();
            return s;
        }
    return NULL;
}

/* Applies the timeouts: not connected within the initial one, or silent for the connected one. */
static void age(Session *s, double now)
{
    if (s->state == StateConnecting && now - s->started > timeout_initial_ms / 1000.0) {
        s->state = StateProblem;
        s->end_reason = EndTimeout;
        if (!s->accepted) drop_messages(s->peer);
    }
    if (s->state == StateConnected && now - s->heard > timeout_connected_ms / 1000.0) {
        s->state = StateProblem;
        s->end_reason = EndTimeout;
    }
}

static void deliver(Session *s, const Header *h, uint8_t *data)
{
    if (!s->accepted && s->held >= MaxHeld) { free(data); return; }
    Message *m = calloc(1, sizeof *m);
    m->data = data;
    m->size = (int32_t)h->total;
    m->peer.type = IdentitySteamId;
    m->peer.size = 8;
    m->peer.steam_id = h->from;
    m->channel = h->channel;
    m->flags = h->flags;
    m->number = next_number++;
    struct timeval tv;
    gettimeofday(&tv, NULL);
    m->usec_received = (int64_t)tv.tv_sec * 1000000 + tv.tv_usec;
    if (queue_tail) queue_tail->next = m; else queue_head = m;
    queue_tail = m;
    if (!s->accepted) s->held++;
}

static void received(const Header *h, const uint8_t *bytes, uint32_t size)
{
    double now = now_s();
    Session *s = find(h->from);
    if (s) age(s, now);
    if (h->kind == 'C') {
        if (s && s->state != StateProblem) { s->state = StateClosedByPeer; s->end_reason = EndAppGeneric; }
        return;
    }
    if (h->kind != 'D') {
        if (s && s->accepted && (s->state == StateConnecting || s->state == StateConnected)) {
            s->state = StateConnected;
            s->heard = now;
        }
        return;
    }
    /* A user whose session here has ended or never was asks for a new one; it waits to be accepted. */
    if (s && (s->state == StateClosedByPeer || s->state == StateProblem)) { end(s); s = NULL; }
    if (!s && !(s = open_session(h->from, false))) return;
    s->heard = now;
    if (s->accepted) s->state = StateConnected;
    if (h->index == 0) {
        free(s->partial);
        s->partial = h->total <= MaxMessage ? malloc(h->total ? h->total : 1) : NULL;
        s->partial_size = h->total;
        s->partial_got = 0;
        s->partial_next = 0;
    }
    if (!s->partial || h->index != s->partial_next || s->partial_got + size > s->partial_size) return;
    memcpy(s->partial + s->partial_got, bytes, size);
    s->partial_got += size;
    s->partial_next++;
    if (s->partial_next < h->count) return;
    uint8_t *data = s->partial;
    s->partial = NULL;
    deliver(s, h, data);
}

/* Reads datagrams as they come, and keeps the connected sessions alive. */
static void *receiver(void *unused)
{
    static uint8_t datagram[65536];
    double last_keep = 0;
    for (;;) {
        ssize_t n = recv(sock, datagram, sizeof datagram, 0);
        pthread_mutex_lock(&lock);
        if (n >= (ssize_t)sizeof(Header)) {
            Header h;
            memcpy(&h, datagram, sizeof h);
            received(&h, datagram + sizeof h, (uint32_t)(n - sizeof h));
        }
        double now = now_s();
        if (now - last_keep >= 1.0) {
            last_keep = now;
            for (int i = 0; i < MaxSessions; i++) {
                Session *s = &sessions[i];
                if (s->state == StateNone) continue;
                age(s, now);
                if (s->state == StateConnected && now - s->sent >= 1.0) {
                    transmit(s->peer, 'K', 0, 0, NULL, 0);
                    s->sent = now;
                }
            }
        }
        pthread_mutex_unlock(&lock);
    }
    return unused;
}

/* Signing out: the sessions are closed and this process's port file removed. */
static void sign_out(void)
{
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MaxSessions; i++)
        if (sessions[i].state == StateConnecting || sessions[i].state == StateConnected)
            transmit(sessions[i].peer, 'C', 0, 0, NULL, 0);
    unlink(net_file);
    pthread_mutex_unlock(&lock);
}

static void start(void)
{
    const char *id = getenv("STEAM_STANDIN_ID"), *name = getenv("STEAM_STANDIN_NAME");
    const char *dir = getenv("STEAM_STANDIN_DIR"), *ping = getenv("STEAM_STANDIN_PING");
    self_id = id ? strtoull(id, NULL, 10) : 0;
    if (self_id == 0 || !name || !*name) return;
    if (dir && *dir) snprintf(root, sizeof root, "%s", dir);
    else {
        const char *temp = getenv("TMPDIR");
        snprintf(root, sizeof root, "%s/steam-standin", temp && *temp ? temp : "/tmp");
    }
    char pops[32][8];
    int ms[32], count;
    if (ping && parse_location(ping, pops, ms, &count)) snprintf(location, sizeof location, "%s", ping);

    sock = socket(AF_INET, SOCK_DGRAM, 0);
    struct sockaddr_in address = { .sin_family = AF_INET };
    address.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    socklen_t length = sizeof address;
    struct timeval wait = { 0, 200000 };
    int buffer = 4 * 1024 * 1024;
    setsockopt(sock, SOL_SOCKET, SO_RCVTIMEO, &wait, sizeof wait);
    setsockopt(sock, SOL_SOCKET, SO_RCVBUF, &buffer, sizeof buffer);
    if (sock < 0 || bind(sock, (struct sockaddr *)&address, sizeof address) != 0
        || getsockname(sock, (struct sockaddr *)&address, &length) != 0) return;

    char folder[1100], temp[1300];
    snprintf(folder, sizeof folder, "%s/net", root);
    mkdir(root, 0777);
    mkdir(folder, 0777);
    snprintf(net_file, sizeof net_file, "%s/%llu.%d", folder, (unsigned long long)self_id, getpid());
    snprintf(temp, sizeof temp, "%s.%d.tmp", net_file, getpid());
    FILE *f = fopen(temp, "w");
    if (!f) return;
    fprintf(f, "%d %d %s\n", ntohs(address.sin_port), getpid(), location[0] ? location : "-");
    fclose(f);
    rename(temp, net_file);

    pthread_t thread;
    if (pthread_create(&thread, NULL, receiver, NULL) != 0) return;
    pthread_detach(thread);
    atexit(sign_out);
    running = true;
}

static bool steam_id(const Identity *identity, uint64_t *id)
{
    if (!identity || identity->type != IdentitySteamId || identity->steam_id == 0) return false;
    *id = identity->steam_id;
    return true;
}

/* ---- ISteamNetworkingMessages ---- */

EXPORT void *SteamAPI_SteamNetworkingMessages_SteamAPI_v002(void)
{
    pthread_once(&once, start);
    return running ? &messages_interface : NULL;
}

EXPORT int SteamAPI_ISteamNetworkingMessages_SendMessageToUser(void *self, const Identity *identity, const void *data,
                                                               uint32_t size, int flags, int channel)
{
    uint64_t peer;
    if (!running) return ResultFail;
    if (!steam_id(identity, &peer) || peer == self_id || size > MaxMessage || (size && !data)) return ResultInvalidParam;
    pthread_mutex_lock(&lock);
    Session *s = find(peer);
    double now = now_s();
    if (s) age(s, now);
    if (s && (s->state == StateClosedByPeer || s->state == StateProblem)) {
        if (!(flags & SendAutoRestartBrokenSession)) { pthread_mutex_unlock(&lock); return ResultNoConnection; }
        end(s);
        s = NULL;
    }
    if (!s) s = open_session(peer, true);
    int result = ResultFail;
    if (s) {
        /* Sending accepts the user's own request, if one waits. */
        if (!s->accepted) { s->accepted = true; s->held = 0; s->state = StateConnected; }
        transmit(peer, 'D', channel, flags & SendReliable, data, size);
        s->sent = now;
        result = ResultOk;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

EXPORT int SteamAPI_ISteamNetworkingMessages_ReceiveMessagesOnChannel(void *self, int channel, Message **out, int max)
{
    int n = 0;
    if (!running || !out) return 0;
    pthread_mutex_lock(&lock);
    Message **at = &queue_head, *previous = NULL;
    while (*at && n < max) {
        Message *m = *at;
        Session *s = find(m->peer.steam_id);
        if (m->channel == channel && s && s->accepted) {
            *at = m->next;
            if (queue_tail == m) queue_tail = previous;
            m->next = NULL;
            out[n++] = m;
        } else {
            previous = m;
            at = &m->next;
        }
    }
    pthread_mutex_unlock(&lock);
    return n;
}

EXPORT bool SteamAPI_ISteamNetworkingMessages_AcceptSessionWithUser(void *self, const Identity *identity)
{
    uint64_t peer;
    if (!running || !steam_id(identity, &peer)) return false;
    pthread_mutex_lock(&lock);
    Session *s = find(peer);
    if (s) age(s, now_s());
    bool ok = s && (s->state == StateConnecting || s->state == StateConnected);
    if (ok && !s->accepted) {
        s->accepted = true;
        s->held = 0;
        s->state = StateConnected;
        transmit(peer, 'A', 0, 0, NULL, 0);
        s->sent = now_s();
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

EXPORT bool SteamAPI_ISteamNetworkingMessages_CloseSessionWithUser(void *self, const Identity *identity)
{
    uint64_t peer;
    if (!running || !steam_id(identity, &peer)) return false;
    pthread_mutex_lock(&lock);
    Session *s = find(peer);
    if (s) {
        if (s->state == StateConnecting || s->state == StateConnected) transmit(peer, 'C', 0, 0, NULL, 0);
        end(s);
    }
    pthread_mutex_unlock(&lock);
    return s != NULL;
}

/* SteamNetConnectionInfo_t: the remote identity at 0, the relay used at 172, the state at 176, why it ended at 180,
 * a description at 312. SteamNetConnectionRealTimeStatus_t: the state at 0, the ping at 4. */
EXPORT int SteamAPI_ISteamNetworkingMessages_GetSessionConnectionInfo(void *self, const Identity *identity,
                                                                      uint8_t *info, uint8_t *status)
{
    uint64_t peer;
    if (!running || !steam_id(identity, &peer)) return StateNone;
    pthread_mutex_lock(&lock);
    Session *s = find(peer);
    int state = StateNone, reason = 0, ping = -1;
    char pop[8] = "";
    if (s) {
        age(s, now_s());
        state = s->state;
        reason = s->end_reason;
        ping = estimate(location, peer_of(peer)->location, pop);
    }
    pthread_mutex_unlock(&lock);
    if (state == StateNone) return StateNone;
    uint32_t relay = 0;
    for (int i = 0; pop[i] && i < 4; i++) relay = relay << 8 | (uint8_t)pop[i];
    if (info) {
        memset(info, 0, 696);
        memcpy(info, identity, sizeof(Identity));
        memcpy(info + 168, &relay, 4);
        memcpy(info + 172, &relay, 4);
        memcpy(info + 176, &state, 4);
        memcpy(info + 180, &reason, 4);
        snprintf((char *)info + 312, 128, "stand-in session with %llu via %s", (unsigned long long)peer, pop[0] ? pop : "no relay");
    }
    if (status) {
        memset(status, 0, 120);
        memcpy(status, &state, 4);
        memcpy(status + 4, &ping, 4);
    }
    return state;
}

EXPORT void SteamAPI_SteamNetworkingMessage_t_Release(Message *message)
{
    if (!message) return;
    free(message->data);
    free(message);
}

/* ---- ISteamNetworkingUtils ---- */

EXPORT void *SteamAPI_SteamNetworkingUtils_SteamAPI_v004(void)
{
    pthread_once(&once, start);
    return running ? &utils_interface : NULL;
}

EXPORT bool SteamAPI_ISteamNetworkingUtils_SetGlobalConfigValueInt32(void *self, int setting, int value)
{
    pthread_mutex_lock(&lock);
    bool known = true;
    if (setting == ConfigTimeoutInitial) timeout_initial_ms = value;
    else if (setting == ConfigTimeoutConnected) timeout_connected_ms = value;
    else if (setting == ConfigSendBuffer) {
        send_buffer = value;
        setsockopt(sock, SOL_SOCKET, SO_SNDBUF, &send_buffer, sizeof send_buffer);
    } else known = false;
    pthread_mutex_unlock(&lock);
    return known && value > 0;
}

EXPORT void SteamAPI_ISteamNetworkingUtils_InitRelayNetworkAccess(void *self)
{
    if (!running || relay_started) return;
    relay_started = true;
    relay_at = now_s();
}

/* The location's age in seconds, or -1 while relay access isn't started or no relay answers (no location set). */
EXPORT float SteamAPI_ISteamNetworkingUtils_GetLocalPingLocation(void *self, char *result)
{
    if (!running || !relay_started || !location[0] || !result) return -1.0f;
    memset(result, 0, LocationBytes);
    snprintf(result, LocationBytes, "%s", location);
    return (float)(now_s() - relay_at);
}

EXPORT void SteamAPI_ISteamNetworkingUtils_ConvertPingLocationToString(void *self, const char *location_in, char *buffer, int size)
{
    if (!buffer || size <= 0) return;
    snprintf(buffer, (size_t)size, "%s", location_in ? location_in : "");
}

EXPORT bool SteamAPI_ISteamNetworkingUtils_ParsePingLocationString(void *self, const char *text, char *result)
{
    char pops[32][8];
    int ms[32], count;
    if (!result || !text || strlen(text) >= LocationBytes || !parse_location(text, pops, ms, &count)) return false;
    memset(result, 0, LocationBytes);
    snprintf(result, LocationBytes, "%s", text);
    return true;
}

EXPORT int SteamAPI_ISteamNetworkingUtils_EstimatePingTimeFromLocalHost(void *self, const char *remote)
{
    if (!running || !relay_started) return -1;
    return estimate(location, remote, NULL);
}
