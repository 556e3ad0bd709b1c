#!/usr/bin/python3
# Stand-in for Microsoft SQL Server: a TDS listener on 127.0.0.1:1433, a thread a connection. Each login
# opens a PostgreSQL connection to the login's database with its user and password; each batch runs on
# PostgreSQL and returns its rows, its row count or its error. Only what FLoad sends is translated.
import re
import socket
import struct
import threading
import psycopg2

INT_SIZES = {21: 2, 23: 4, 20: 8}  # PostgreSQL's int2, int4 and int8 type codes
COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])


def receive(sock):
    """Reads one message, which spans packets until status bit 0x01; returns its type and payload."""
    payload = b''
    while True:
        header = read(sock, 8)
        payload += read(sock, struct.unpack('>H', header[2:4])[0] - 8)
        if header[1] & 0x01:
            return header[0], payload


def read(sock, size):
    data = b''
    while len(data) < size:
        chunk = sock.recv(size - len(data))
        if not chunk:
            raise EOFError()
        data += chunk
    return data


def send(sock, payload, kind=0x04, size=4088):
    for number, start in enumerate(range(0, len(payload), size)):
        chunk = payload[start:start + size]
        last = 0x01 if start + size >= len(payload) else 0x00
        sock.sendall(struct.pack('>BBHHBB', kind, last, len(chunk) + 8, 0, (number + 1) % 256, 0) + chunk)


def b_varchar(text):
    return bytes([len(text)]) + text.encode('utf-16-le')


def done(status, count=0):
    return struct.pack('<BHHQ', 0xFD, status, 0, count)


def prelogin_answer():
    """VERSION, ENCRYPTION = NOT_SUP (the client then sends the login in the clear), INSTOPT and MARS."""
    options = [(0x00, bytes([15, 0, 0x07, 0xD0, 0, 0])), (0x01, b'\x02'), (0x02, b'\x00'), (0x04, b'\x00')]
    offset, head, body = len(options) * 5 + 1, b'', b''
    for token, data in options:
        head += struct.pack('>BHH', token, offset + len(body), len(data))
        body += data
    return head + b'\xff' + body


def login_fields(payload):
    """User, password and database of a LOGIN7 message: offsets 40, 44 and 68, in characters."""
    def field(at):
        offset, length = struct.unpack('<HH', payload[at:at + 4])
        return payload[offset:offset + 2 * length]
    password = bytes(((b ^ 0xA5) >> 4) | (((b ^ 0xA5) & 0x0F) << 4) for b in field(44))
    return [f.decode('utf-16-le') for f in (field(40), password, field(68))]


def login_ack():
    body = b'\x01' + bytes([0x74, 0x00, 0x00, 0x04]) + b_varchar('Microsoft SQL Server') + bytes([15, 0, 0, 0])
    return struct.pack('<BH', 0xAD, len(body)) + body


def error(message):
    body = struct.pack('<IBBH', 50000, 1, 16, len(message)) + message.encode('utf-16-le')
    body += b_varchar('sqlserver.py') + b_varchar('') + struct.pack('<I', 1)
    return struct.pack('<BH', 0xAA, len(body)) + body + done(0x02)


def translate(cur, sql):
    """The T-SQL that FLoad sends, in PostgreSQL's words."""
    each = re.match(r"\s*EXEC\s+sp_MSforeachtable\s+'(.*)'\s*$", sql, re.I | re.S)
    if each:
        cur.execute("SELECT tablename FROM pg_tables WHERE schemaname = 'public'")
        sql = ';'.join(each.group(1).replace('?', table) for (table,) in cur.fetchall())
    sql = re.sub(r'WITH\s+CHECK\s+CHECK\s+CONSTRAINT\s+ALL', 'ENABLE TRIGGER ALL', sql, flags=re.I)
    sql = re.sub(r'NOCHECK\s+CONSTRAINT\s+ALL', 'DISABLE TRIGGER ALL', sql, flags=re.I)
    reseed = re.match(r'\s*DBCC\s+CHECKIDENT\s*\(\s*(\w+)\s*,\s*RESEED\s*,\s*(-?\d+)\s*\)', sql, re.I)
    if reseed:
        cur.execute("SELECT attname FROM pg_attribute WHERE attrelid = %s::regclass AND attidentity <> ''",
                    (reseed.group(1).lower(),))
        sql = f'ALTER TABLE {reseed.group(1)} ALTER COLUMN {cur.fetchone()[0]} RESTART WITH {int(reseed.group(2)) + 1}'
    return re.sub(r'\w+\.\.', '', sql)


def results(cur):
    """COLMETADATA and a ROW token a row: integers as INTN, everything else as NVARCHAR(MAX) text."""
    sizes = [INT_SIZES.get(column.type_code) for column in cur.description]
    out = struct.pack('<BH', 0x81, len(sizes))
    for column, size in zip(cur.description, sizes):
        kind = bytes([0x26, size]) if size else b'\xe7\xff\xff' + COLLATION
        out += struct.pack('<IH', 0, 0x0001) + kind + b_varchar(column.name)
    for row in cur.fetchall():
        out += b'\xd1'
        for value, size in zip(row, sizes):
            if value is None:
                out += b'\x00' if size else b'\xff' * 8
            elif size:
                out += bytes([size]) + int(value).to_bytes(size, 'little', signed=True)
            else:
                text = str(value).encode('utf-16-le')
                out += struct.pack('<Q', len(text)) + (struct.pack('<I', len(text)) + text if text else b'')
                out += struct.pack('<I', 0)
    return out + done(0x10, cur.rowcount)


def serve(sock):
    conn = None
    try:
        while True:
            kind, payload = receive(sock)
            if kind == 0x12:
                send(sock, prelogin_answer())
            elif kind == 0x10:
                user, password, database = login_fields(payload)
                try:
                    conn = psycopg2.connect(host='127.0.0.1', dbname=database, user=user, password=password)
                    conn.autocommit = True
                    send(sock, login_ack() + done(0))
                except psycopg2.Error as e:
                    send(sock, error(str(e).strip()))
            elif kind == 0x01:
                sql = payload[struct.unpack('<I', payload[:4])[0]:].decode('utf-16-le')
                try:
                    with conn.cursor() as cur:
                        cur.execute(translate(cur, sql))
                        send(sock, results(cur) if cur.description else done(0x10, max(cur.rowcount, 0)))
                except psycopg2.Error as e:
                    send(sock, error(e.diag.message_primary or str(e).strip()))
            else:
                send(sock, error(f'packet type {kind} is not supported by the stand-in'))
    except (EOFError, OSError):
        pass
    finally:
        sock.close()
        if conn:
            conn.close()


def main():
    server = socket.socket()
    server.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    server.bind(('127.0.0.1', 1433))
    server.listen()
    while True:
        sock, _ = server.accept()
        threading.Thread(target=serve, args=(sock,), daemon=True).start()


if __name__ == '__main__':
    main()
