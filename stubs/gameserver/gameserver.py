#!/usr/bin/env python3
# Stand-in for a game's dedicated server (DayZ, Source games), for testing the panel on Linux.
# It is NOT the real program: it plays no game, it only opens the ports and answers what the
# panel asks (A2S_INFO, BattlEye RCon, Source RCon) with the values the panel gave it.
# SteamCMD's stand-in copies this file as the game's executable (DayZServer_x64.exe, srcds.exe).
# The mode comes from the file name (dayz / srcds), else from the arguments (-config= / -game).
# DayZ: ports and passwords from -port=, serverDZ.cfg (steamQueryPort, maxPlayers, hostname,
# password) and BEServer_x64.cfg (RConPort, RConPassword; in -BEpath, else profiles/BattlEye).
# Source: -port (UDP A2S + TCP RCon on the same number), +rcon_password, +maxplayers, +hostname.
# Players: one name a line in stub_players.txt in the working folder (none when absent).
# Stops on BattlEye "#shutdown", Source RCon "quit", SIGINT or SIGTERM.
import os
import re
import signal
import socket
import struct
import sys
import threading
import time
import zlib

stop = threading.Event()
log_lock = threading.Lock()
log_path = None


def log(text):
    line = time.strftime("%H:%M:%S ") + text
    with log_lock:
        print(line, flush=True)
        if log_path:
            with open(log_path, "a", encoding="utf-8") as f:
                f.write(line + "\n")


def players():
    try:
        with open("stub_players.txt", encoding="utf-8") as f:
            return [l.strip() for l in f if l.strip()]
    except OSError:
        return []


def cstr(text):
    return text.encode("utf-8") + b"\0"


def udp(port):
    sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    sock.bind(("0.0.0.0", port))
    sock.settimeout(0.5)
    return sock


def a2s_loop(sock, info):
    """A2S_INFO on UDP, with the challenge handshake (0x41) of current Steam servers."""
    challenge = os.urandom(4)
    request = b"\xff\xff\xff\xffTSource Engine Query\0"
    while not stop.is_set():
        try:
            data, addr = sock.recvfrom(1400)
        except socket.timeout:
            continue
        if not data.startswith(request):
            continue
        if data[len(request):] != challenge:
            sock.sendto(b"\xff\xff\xff\xff\x41" + challenge, addr)
            continue
        i = info()
        reply = (b"\xff\xff\xff\xff\x49\x11" + cstr(i["name"]) + cstr(i["map"]) + cstr(i["folder"])
                 + cstr(i["game"]) + struct.pack("<H", i["appid"] & 0xFFFF)
                 + bytes([min(len(players()), 255), min(i["max"], 255), 0, ord("d"), ord("l"),
                          1 if i["password"] else 0, 0])
                 + cstr(i["version"]))
        sock.sendto(reply, addr)
    sock.close()


def be_packet(payload):
    body = b"\xff" + payload
    return b"BE" + struct.pack("<I", zlib.crc32(body)) + body


def be_loop(sock, password, on_shutdown):
    """BattlEye RCon over UDP: "BE" + CRC32(LE, of 0xFF..end) + 0xFF + type + payload."""
    admins = {}
    while not stop.is_set():
        try:
            data, addr = sock.recvfrom(4096)
        except socket.timeout:
            continue
        if len(data) < 8 or data[:2] != b"BE" or data[6] != 0xFF:
            continue
        if struct.unpack("<I", data[2:6])[0] != zlib.crc32(data[6:]):
            continue
        kind, rest = data[7], data[8:]
        if kind == 0x00:  # login
            ok = password != "" and rest.decode("utf-8", "replace") == password
            sock.sendto(be_packet(b"\x00" + (b"\x01" if ok else b"\x00")), addr)
            if ok:
                admins[addr] = len(admins)
                log(f"BattlEye RCon: admin #{admins[addr]} ({addr[0]}:{addr[1]}) logged in")
                text = f"RCon admin #{admins[addr]} ({addr[0]}:{addr[1]}) logged in"
                sock.sendto(be_packet(b"\x02\x00" + text.encode()), addr)
            else:
                log("BattlEye RCon: login refused (wrong password)")
        elif kind == 0x01 and addr in admins and rest:  # command: sequence + text
            seq, command = rest[0], rest[1:].decode("utf-8", "replace")
            log(f"BattlEye RCon: {command}")
            reply = be_command(command)
            chunks = [reply[i:i + 1000] for i in range(0, len(reply), 1000)] or [b""]
            if len(chunks) == 1:
                sock.sendto(be_packet(bytes([0x01, seq]) + chunks[0]), addr)
            else:
                for index, chunk in enumerate(chunks):
                    sock.sendto(be_packet(bytes([0x01, seq, 0x00, len(chunks), index]) + chunk), addr)
            if command.strip().lower() == "#shutdown":
                on_shutdown()
        # 0x02 = acknowledgement of a server message: nothing to do
    sock.close()


def be_command(command):
    word = command.strip().split(" ", 1)[0].lower()
    if word == "players":
        names = players()
        lines = ["Players on server:", "[#] [IP Address]:[Port] [Ping] [GUID] [Name]",
                 "--------------------------------------------------"]
        for n, name in enumerate(names):
            guid = format(zlib.crc32(name.encode()), "08x") * 4
            lines.append(f"{n}   127.0.0.1:{2304 + n}    0    {guid}(OK) {name}")
        lines.append(f"({len(names)} players in total)")
        return "\n".join(lines).encode("utf-8")
    if word in ("say", "#shutdown"):
        return b""
    return b"Unknown command"


def rcon_send(conn, req_id, kind, body):
    data = struct.pack("<ii", req_id, kind) + body.encode("utf-8") + b"\0\0"
    conn.sendall(struct.pack("<i", len(data)) + data)


def rcon_recv(conn):
    def exact(n):
        buf = b""
        while len(buf) < n:
            part = conn.recv(n - len(buf))
            if not part:
                raise ConnectionError
            buf += part
        return buf
    size = struct.unpack("<i", exact(4))[0]
    if size < 10 or size > 1_000_000:
        raise ConnectionError
    data = exact(size)
    req_id, kind = struct.unpack("<ii", data[:8])
    return req_id, kind, data[8:-2].decode("utf-8", "replace")


def rcon_client(conn, password, status, on_quit):
    """Source RCon over TCP: auth (type 3) answered by an empty type 0 then type 2 (id -1 = refused)."""
    authed = False
    conn.settimeout(None)
    with conn:
        while not stop.is_set():
            try:
                req_id, kind, body = rcon_recv(conn)
            except OSError:  # ConnectionError included
                return
            if kind == 3:
                authed = password != "" and body == password
                rcon_send(conn, req_id, 0, "")
                rcon_send(conn, req_id if authed else -1, 2, "")
                log("RCon: " + ("authenticated" if authed else "bad password"))
            elif kind == 2 and authed:
                log(f"RCon: {body}")
                word = body.strip().split(" ", 1)[0].lower()
                reply = (status() if word == "status" else "" if word in ("say", "quit", "exit")
                         else f'Unknown command "{word}"\n')
                rcon_send(conn, req_id, 0, reply)
                if word in ("quit", "exit"):
                    on_quit()
                    return
            else:
                return


def tcp(port):
    sock = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
    sock.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    sock.bind(("0.0.0.0", port))
    sock.listen(8)
    sock.settimeout(0.5)
    return sock


def rcon_loop(sock, password, status, on_quit):
    while not stop.is_set():
        try:
            conn, _ = sock.accept()
        except socket.timeout:
            continue
        threading.Thread(target=rcon_client, args=(conn, password, status, on_quit), daemon=True).start()
    sock.close()


def hold(sock):
    """The game port itself: bound like the real server's, nothing answered."""
    stop.wait()
    sock.close()


def read_cfg(path):
    """Top-level `key = value;` lines of serverDZ.cfg, plus the mission template."""
    values = {}
    try:
        with open(path, encoding="utf-8-sig") as f:
            text = f.read()
    except OSError:
        log(f"Warning: {path} not found, defaults used")
        return values
    for m in re.finditer(r'(?m)^\s*(\w+)\s*=\s*(?:"([^"\r\n]*)"|([^;\r\n]*));', text):
        values.setdefault(m.group(1), m.group(2) if m.group(2) is not None else m.group(3).strip())
    return values


def read_be_cfg(paths):
    for path in paths:
        try:
            with open(path, encoding="utf-8-sig") as f:
                lines = f.read().splitlines()
        except OSError:
            continue
        values = {}
        for line in lines:
            parts = line.strip().split(None, 1)
            if len(parts) == 2:
                values[parts[0]] = parts[1]
        return path, values
    return None, {}


def run_dayz(args):
    global log_path
    opts = {a.split("=", 1)[0].lower(): a.split("=", 1)[1] for a in args if a.startswith("-") and "=" in a}
    profiles = opts.get("-profiles", ".")
    os.makedirs(profiles, exist_ok=True)
    log_path = os.path.join(profiles, time.strftime("DayZServer_x64_%Y-%m-%d_%H-%M-%S.RPT"))
    cfg = read_cfg(opts.get("-config", "serverDZ.cfg"))
    game_port = int(opts.get("-port", "2302"))
    query_port = int(cfg.get("steamQueryPort", "27016"))
    max_players = int(cfg.get("maxPlayers", "60"))
    hostname = cfg.get("hostname", "DayZ server")
    mission = cfg.get("template", "dayzOffline.chernarusplus")
    log(f"DayZ server stand-in: {hostname!r}, mission {mission}, game port {game_port}, "
        f"query port {query_port}, {max_players} slots")
    for flag in ("-mod", "-servermod"):
        for mod in filter(None, opts.get(flag, "").split(";")):
            found = os.path.isdir(os.path.join(mod, "addons"))
            log(f"{flag}: {mod} " + ("loaded" if found else "NOT FOUND (no addons folder)"))

    be_dirs = ([opts["-bepath"]] if "-bepath" in opts else []) + [os.path.join(profiles, "BattlEye")]
    be_file, be = read_be_cfg([os.path.join(d, "BEServer_x64.cfg") for d in be_dirs])

    def info():
        return {"name": hostname, "map": mission.split(".", 1)[-1], "folder": "dayz", "game": "DayZ",
                "appid": 221100, "max": max_players, "password": cfg.get("password", "") != "",
                "version": "1.26.0"}

    loops = [(hold, udp(game_port)), (a2s_loop, udp(query_port), info)]
    if be.get("RConPassword"):
        rcon_port = int(be.get("RConPort", "2306"))
        log(f"BattlEye RCon on UDP {rcon_port} ({be_file})")
        loops.append((be_loop, udp(rcon_port), be["RConPassword"], shutdown_soon))
    else:
        log("BattlEye RCon disabled: no RConPassword in " + " or ".join(be_dirs))
    return loops


def run_source(args):
    global log_path
    # "+cvar value" pairs (as the panel builds them, one value each) and the valued -options.
    opts, i = {}, 0
    while i < len(args):
        key = args[i].lower()
        if (key.startswith("+") or key in ("-game", "-ip", "-port", "-maxplayers", "-tickrate")) \
                and i + 1 < len(args):
            opts[key] = args[i + 1]
            i += 2
        else:
            opts[key] = ""
            i += 1
    folder = opts.get("-game", ".").replace("\\", "/")
    if "-condebug" in opts:
        os.makedirs(folder, exist_ok=True)
        log_path = os.path.join(folder, "console.log")
    port = int(opts.get("-port", "27015"))
    hostname = opts.get("+hostname", "Source server")
    max_players = int(opts.get("+maxplayers", opts.get("-maxplayers", "16")))
    game_map = opts.get("+map", "")
    password = opts.get("+rcon_password", "")
    log(f"Source server stand-in ({folder}): {hostname!r}, map {game_map}, port {port} "
        f"(UDP A2S, TCP RCon), {max_players} slots, RCon {'on' if password else 'refusing all (no password)'}")

    def status():
        names = players()
        lines = [f"hostname: {hostname}", "version : 1.0.0.0/24 0 secure",
                 f"udp/ip  : 0.0.0.0:{port}", f"map     : {game_map} at: 0 x, 0 y, 0 z",
                 f"players : {len(names)} humans, 0 bots ({max_players} max)", "",
                 "# userid name uniqueid connected ping loss state"]
        lines += [f'# {n + 2} "{name}" [U:1:{n + 1}] 00:01 0 0 active' for n, name in enumerate(names)]
        return "\n".join(lines) + "\n"

    def info():
        return {"name": hostname, "map": game_map, "folder": folder, "game": folder, "appid": 0,
                "max": max_players, "password": opts.get("+sv_password", "") != "", "version": "1.0.0.0"}

    return [(a2s_loop, udp(port), info), (rcon_loop, tcp(port), password, status, stop.set)]


def shutdown_soon():
    # The real server takes a moment to save and exit after #shutdown.
    threading.Timer(1.0, stop.set).start()


def main():
    args = sys.argv[1:]
    name = os.path.basename(sys.argv[0]).lower()
    lowered = [a.lower() for a in args]
    try:
        if "dayz" in name or (not name.startswith("srcds") and any(a.startswith("-config=") for a in lowered)):
            loops = run_dayz(args)
        elif name.startswith("srcds") or "-game" in lowered:
            loops = run_source(args)
        else:
            print("gameserver stand-in: cannot tell the game from the name or the arguments", file=sys.stderr)
            return 2
    except OSError as e:
        log(f"Cannot open a port: {e}")
        return 1
    signal.signal(signal.SIGINT, lambda *_: stop.set())
    signal.signal(signal.SIGTERM, lambda *_: stop.set())
    threads = [threading.Thread(target=loop[0], args=loop[1:], daemon=True) for loop in loops]
    for t in threads:
        t.start()
    log("Server ready")
    while not stop.wait(0.5):
        pass
    log("Server stopped")
    for t in threads:
        t.join(2)
    return 0


if __name__ == "__main__":
    sys.exit(main())
