#!/usr/bin/env python3
# Stand-in for SQL Server: speaks just enough TDS for System.Data.SqlClient (PRELOGIN without
# encryption, LOGIN7, RPC sp_executesql with NVARCHAR parameters) and runs each statement on SQLite,
# in DATA_FOLDER/<catalog>.db attached as dbo, made from SCHEMA_FILE when it does not exist yet.
# Usage: sqlserver.py PORT DATA_FOLDER SCHEMA_FILE
import os, socket, sqlite3, struct, sys, threading

port, folder, schema = int(sys.argv[1]), sys.argv[2], sys.argv[3]
COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])


def receive(sock, size):
    data = b""
    while len(data) < size:
        chunk = sock.recv(size - len(data))
        if not chunk:
            raise ConnectionError("closed")
        data += chunk
    return data


def read_message(sock):
    data = b""
    while True:
        kind, status, length = struct.unpack(">BBH", receive(sock, 8)[:4])
        data += receive(sock, length - 8)
        if status & 1:
            return kind, data


def b_varchar(text):
    return bytes([len(text)]) + text.encode("utf-16-le")


def token(kind, body):
    return bytes([kind]) + struct.pack("<H", len(body)) + body


def done(kind, status, count):
    return bytes([kind]) + struct.pack("<HHQ", status, 0, count)


def prelogin():
    values = [(0, bytes([15, 0, 0, 0, 0, 0])), (1, b"\x02"), (2, b"\x00"), (3, b""), (4, b"\x00")]
    table, body = b"", b""
    for option, value in values:
        table += struct.pack(">BHH", option, 5 * len(values) + 1 + len(body), len(value))
        body += value
    return table + b"\xff" + body


def login(data):
    offset, count = struct.unpack_from("<HH", data, 68)
    catalog = data[offset:offset + 2 * count].decode("utf-16-le")
    path = os.path.join(folder, catalog + ".db")
    create = not os.path.exists(path)
    db = sqlite3.connect(":memory:", isolation_level=None)
    db.execute("ATTACH DATABASE ? AS dbo", (path,))
    if create:
        with open(schema, encoding="utf-8") as f:
            db.executescript(f.read())
    reply = (token(0xE3, b"\x01" + b_varchar(catalog) + b_varchar("master"))
             + token(0xE3, b"\x07\x05" + COLLATION + b"\x00")
             + token(0xAD, b"\x01\x74\x00\x00\x04" + b_varchar("sqlserver.py") + bytes([15, 0, 0, 0]))
             + done(0xFD, 0, 0))
    return db, reply


def parameters(data):
    pos = struct.unpack_from("<I", data)[0] + 6  # ALL_HEADERS, 0xFFFF, proc id, options
    while pos < len(data):
        name = data[pos + 1:pos + 1 + 2 * data[pos]].decode("utf-16-le")
        pos += 1 + 2 * data[pos] + 2  # name, status, type 0xE7
        size = struct.unpack_from("<H", data, pos)[0]
        pos += 7  # max length, collation
        if size == 0xFFFF:
            pos, value = pos + 8, b""
            while True:
                chunk = struct.unpack_from("<I", data, pos)[0]
                value += data[pos + 4:pos + 4 + chunk]
                pos += 4 + chunk
                if chunk == 0:
                    break
        else:
            size = struct.unpack_from("<H", data, pos)[0]
            value = data[pos + 2:pos + 2 + size]
            pos += 2 + size
        yield name.lstrip("@"), value.decode("utf-16-le")


def rpc(db, data):
    (_, statement), _, *named = parameters(data)
    try:
        count = db.execute(statement, dict(named)).rowcount
    except sqlite3.Error as e:
        message = str(e)
        error = (struct.pack("<iBBH", 50000, 1, 16, len(message)) + message.encode("utf-16-le")
                 + b_varchar("sqlserver.py") + b_varchar("") + struct.pack("<i", 1))
        return token(0xAA, error) + done(0xFE, 0x02, 0)
    return done(0xFF, 0x10, count) + b"\x79" + struct.pack("<i", 0) + done(0xFE, 0, 0)


def serve(sock):
    db = None
    with sock:
        try:
            while True:
                kind, data = read_message(sock)
                if kind == 0x12:
                    reply = prelogin()
                elif kind == 0x10:
                    db, reply = login(data)
                else:
                    reply = rpc(db, data)
                sock.sendall(struct.pack(">BBHHBB", 4, 1, len(reply) + 8, 0, 1, 0) + reply)
        except ConnectionError:
            pass


listener = socket.create_server(("localhost", port))
while True:
    threading.Thread(target=serve, args=(listener.accept()[0],), daemon=True).start()
