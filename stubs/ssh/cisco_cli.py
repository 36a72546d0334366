"""Shared part of the Cisco CLI stand-ins (stubs/ssh/asa.py, stubs/ssh/ios.py).

Each device script is the login shell of a test user of a local sshd: it prints the device's prompt, reads one
command line at a time from the terminal, answers in the shapes the agent's Cisco client reads, and keeps the
device's state in JSON files of its state directory ($CISCO_STATE, set by sshd's SetEnv):

  device.json   what the device is: hostname, passwords, TLS port, interfaces (written by --boot)
  running.json  running-config: trustpoints (certificate, key, CA), key pairs, TLS bindings
  startup.json  the saved copy (write memory)
  cli.log       every line the device was sent (the paste's lines and passwords left out)

The certificate of the trustpoint the state binds is served on the TLS port by an `openssl s_server` the script
(re)starts whenever that binding or that trustpoint changes (pid in s_server.pid). Loopback only.
"""
import base64
import datetime
import hashlib
import json
import os
import signal
import socket
import subprocess
import sys
import tempfile
import time

STATE = os.environ.get("CISCO_STATE", "")


def path(name):
    return os.path.join(STATE, name)


def load(name, default=None):
    try:
        with open(path(name)) as f:
            return json.load(f)
    except FileNotFoundError:
        return default


def save(name, value):
    tmp = path(name + ".tmp")
    with open(tmp, "w") as f:
        json.dump(value, f, indent=1)
    os.replace(tmp, path(name))


def log(line):
    with open(path("cli.log"), "a") as f:
        f.write(line + "\n")


# ---- terminal ----

def out(text=""):
    sys.stdout.write(text)
    sys.stdout.flush()


def say(*lines):
    out("".join(l + "\n" for l in lines))


def no_echo():
    """The device echoes what it reads itself (as a Cisco does); the terminal does not, so passwords stay hidden."""
    if os.isatty(0):
        import termios
        attrs = termios.tcgetattr(0)
        attrs[3] &= ~termios.ECHO
        termios.tcsetattr(0, termios.TCSANOW, attrs)


def read_line(echo=True):
    line = sys.stdin.readline()
    if line == "":
        raise EOFError
    line = line.rstrip("\r\n")
    if echo:
        say(line)
    return line


def ask(question):
    out(question)
    return read_line().strip().lower()


def read_paste(blank_ends=False):
    """Lines up to 'quit' (or a blank line where the device takes one as the end): the lines and the bytes pasted."""
    lines, size = [], 0
    while True:
        line = read_line(echo=False)
        size += len(line) + 1
        if line.strip() == "quit" or (blank_ends and line.strip() == ""):
            return lines, size
        lines.append(line.strip())


# ---- the device ----

def boot(directory, device, trustpoint, cn, **config):
    """A factory-fresh device in directory: device.json, and a running (and saved) config whose own self-signed
    trustpoint is served on the TLS port."""
    global STATE
    STATE = os.path.abspath(directory)
    os.makedirs(STATE, exist_ok=True)
    save("device.json", device)
    cert, key = self_signed(cn)
    running = {"trustpoints": {trustpoint: {"cert": cert, "key": key, "cas": []}}, "keys": {trustpoint: "rsa"}, **config}
    save("running.json", running)
    save("startup.json", running)
    serve(device["tls_port"], running["trustpoints"][trustpoint])


class Shell:
    """The CLI: the prompt, then each line read (echoed, logged) to handle(words), until the session ends or it says "bye"."""
    banner, goodbye = "", None

    def __init__(self):
        self.dev = load("device.json")
        self.run = load("running.json")

    def loop(self):
        no_echo()
        say(self.banner)
        while True:
            out(self.prompt())
            try:
                line = read_line()
            except EOFError:
                return
            words = line.split()
            log(" ".join(words[:-1]) if "pkcs12" in words else line)  # the import's passphrase (its last word) left out
            if words and self.handle(words) == "bye":
                if self.goodbye:
                    say(self.goodbye)
                return

    def open_trustpoint(self, name):
        """`crypto ca|pki trustpoint NAME`: the trustpoint, made empty when it is new."""
        self.run["trustpoints"].setdefault(name, {"cert": None, "key": None, "cas": []})
        save("running.json", self.run)

    def imported(self, name, parts):
        """The trustpoint NAME and its key pair as a PKCS#12 import leaves them (parts: leaf, key, CAs)."""
        leaf, key, cas = parts
        self.run["trustpoints"][name] = {"cert": leaf, "key": key, "cas": cas}
        self.run["keys"][name] = key_type(key)


def clock(form):
    """`show clock`: the time now in UTC, in the device's form."""
    say(datetime.datetime.now(datetime.timezone.utc).strftime(form))


def main(boot_device, shell):
    """`--boot ...` boots the device; otherwise the shell runs on $CISCO_STATE."""
    global STATE
    if "--boot" in sys.argv:
        boot_device(sys.argv[1:])
    else:
        STATE = os.environ["CISCO_STATE"]
        shell().loop()


# ---- certificates ----

def openssl(*args, data=None):
    r = subprocess.run(["openssl", *args], input=data, capture_output=True)
    return r.returncode, r.stdout.decode(errors="replace")


def pem_blocks(text, kind="CERTIFICATE"):
    begin, end = f"-----BEGIN {kind}-----", f"-----END {kind}-----"
    blocks, rest = [], text or ""
    while begin in rest and end in rest:
        a = rest.index(begin)
        b = rest.index(end, a) + len(end)
        blocks.append(rest[a:b] + "\n")
        rest = rest[b:]
    return blocks


def der(pem):
    body = "".join(l for l in pem.strip().splitlines() if not l.startswith("-----"))
    return base64.b64decode(body)


def serial(pem):
    _, o = openssl("x509", "-noout", "-serial", data=pem.encode())
    return o.strip().split("=", 1)[-1].lower() or "01"


def is_self_signed(pem):
    _, s = openssl("x509", "-noout", "-subject", "-nameopt", "RFC2253", data=pem.encode())
    _, i = openssl("x509", "-noout", "-issuer", "-nameopt", "RFC2253", data=pem.encode())
    return s.split("=", 1)[-1].strip() == i.split("=", 1)[-1].strip()


def subject(pem):
    _, s = openssl("x509", "-noout", "-subject", "-nameopt", "RFC2253", data=pem.encode())
    return s.split("=", 1)[-1].strip()


def key_type(key_pem):
    _, text = openssl("pkey", "-noout", "-text", data=key_pem.encode())
    return "ecdsa" if "ASN1 OID" in text or "NIST CURVE" in text else "rsa"


def self_signed(cn):
    """A new RSA 2048 key and a self-signed certificate for it, as the device makes its own at first boot."""
    with tempfile.TemporaryDirectory() as d:
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-subj", f"/CN={cn}", "-days", "30",
                        "-keyout", f"{d}/k", "-out", f"{d}/c"], check=True, capture_output=True)
        return open(f"{d}/c").read(), open(f"{d}/k").read()


def one_certificate(lines):
    """The certificate pasted, or None if the paste is not exactly one certificate openssl reads."""
    pems = pem_blocks("\n".join(lines))
    return pems[0] if len(pems) == 1 and not openssl("x509", "-noout", data=pems[0].encode())[0] else None


def read_pkcs12(text, password):
    """(leaf PEM, key PEM, CA PEMs) of a Base64 PKCS#12, or None if it does not decode or open with that password."""
    try:
        data = base64.b64decode(text, validate=True)
    except ValueError:
        return None
    if not data:
        return None
    with tempfile.NamedTemporaryFile(dir=STATE, suffix=".p12", delete=False) as f:
        f.write(data)
    try:
        common = ["pkcs12", "-in", f.name, "-passin", "pass:" + password]
        rc1, leaf = openssl(*common, "-nokeys", "-clcerts")
        rc2, key = openssl(*common, "-nocerts", "-nodes")
        rc3, cas = openssl(*common, "-nokeys", "-cacerts")
        if rc1 or rc2 or rc3 or not pem_blocks(leaf) or not pem_blocks(key, "PRIVATE KEY"):
            return None
        return pem_blocks(leaf)[0], pem_blocks(key, "PRIVATE KEY")[0], pem_blocks(cas)
    finally:
        os.unlink(f.name)


def hex_dump(pem, indent):
    """The DER in the running-config's shape: groups of 8 hex digits, 8 groups a line."""
    h = der(pem).hex()
    groups = [h[i:i + 8] for i in range(0, len(h), 8)]
    return [indent + " ".join(groups[i:i + 8]) for i in range(0, len(groups), 8)]


def chain_lines(keyword, name, tp, quit_indent):
    lines = [f"crypto {keyword} certificate chain {name}"]
    if tp.get("cert"):
        lines += [f" certificate {serial(tp['cert'])}"] + hex_dump(tp["cert"], "    ") + [quit_indent + "quit"]
    for ca in tp.get("cas", []):
        lines += [f" certificate ca {serial(ca)}"] + hex_dump(ca, "    ") + [quit_indent + "quit"]
    return lines


def fingerprint(pem, algorithm):
    h = hashlib.new(algorithm, der(pem)).hexdigest().upper()
    return " ".join(h[i:i + 8] for i in range(0, len(h), 8))


# ---- the TLS port ----

def _alive(pid):
    try:
        os.kill(pid, 0)
        return True
    except (ProcessLookupError, PermissionError):
        return False


def stop_tls():
    try:
        pid = int(open(path("s_server.pid")).read())
    except (FileNotFoundError, ValueError):
        return
    if _alive(pid):
        os.kill(pid, signal.SIGTERM)
        for _ in range(100):
            if not _alive(pid):
                break
            time.sleep(0.05)
    os.unlink(path("s_server.pid"))


def serve(port, tp):
    """Serves the trustpoint's certificate (with the CAs it holds) on 127.0.0.1:port; nothing if it has none."""
    stop_tls()
    if not tp or not tp.get("cert") or not tp.get("key"):
        return
    with open(path("served.pem"), "w") as f:
        f.write(tp["cert"])
    with open(path("served.key"), "w") as f:
        f.write(tp["key"])
    with open(path("served-chain.pem"), "w") as f:
        f.write("".join(tp.get("cas", [])) or tp["cert"])
    p = subprocess.Popen(["openssl", "s_server", "-accept", f"127.0.0.1:{port}", "-cert", path("served.pem"),
                          "-key", path("served.key"), "-cert_chain", path("served-chain.pem"), "-www", "-quiet"],
                         stdin=subprocess.DEVNULL, stdout=subprocess.DEVNULL, stderr=subprocess.DEVNULL,
                         start_new_session=True)
    with open(path("s_server.pid"), "w") as f:
        f.write(str(p.pid))
    for _ in range(100):
        try:
            socket.create_connection(("127.0.0.1", port), timeout=0.2).close()
            return
        except OSError:
            time.sleep(0.05)
