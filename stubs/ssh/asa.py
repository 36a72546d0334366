#!/usr/bin/python3
"""Stand-in for a Cisco ASA's CLI over SSH, for the agent's Cisco-ASA installer (018 CiscoSshClient).

  asa.py --boot DIR --tls-port N [--enable-password P] [--hostname asa] [--interface NAME=HWID ...] [--tls-interface NAME]
      makes a factory-fresh device in DIR: its interfaces, a self-signed trustpoint ASDM_TrustPoint0 bound with
      `ssl trust-point` to the TLS interface, and that certificate served on 127.0.0.1:N.
  asa.py   (as the login shell of the sshd user, with CISCO_STATE=DIR)
      the CLI: `asa>`, `enable`, `asa#`, `configure terminal`, the crypto ca / ssl trust-point / write memory commands
      the installer sends. Rejections are `ERROR: ...` lines, as the ASA prints them.
See cisco_cli.py for the state files.
"""
import argparse
import os
import sys

sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))
import cisco_cli as c  # noqa: E402

INVALID = "ERROR: % Invalid input detected at '^' marker."
CLOCK = "%H:%M:%S.000 UTC %a %b %d %Y"


def boot(argv):
    p = argparse.ArgumentParser(prog="asa.py --boot")
    p.add_argument("--boot", required=True)
    p.add_argument("--tls-port", type=int, required=True)
    p.add_argument("--enable-password", default="")
    p.add_argument("--hostname", default="asa")
    p.add_argument("--interface", action="append", default=[])
    p.add_argument("--tls-interface", default="outside")
    a = p.parse_args(argv)
    interfaces = dict(i.split("=", 1) for i in a.interface) or {"outside": "GigabitEthernet0/0", "inside": "GigabitEthernet0/1"}
    c.boot(a.boot, {"hostname": a.hostname, "enable_password": a.enable_password, "tls_port": a.tls_port,
                    "interfaces": interfaces, "tls_interface": a.tls_interface},
           "ASDM_TrustPoint0", a.hostname, ssl={a.tls_interface: "ASDM_TrustPoint0"})


class Asa(c.Shell):
    banner, goodbye = "Type help or '?' for a list of available commands.", "Logoff"

    def __init__(self):
        super().__init__()
        self.mode = "exec"  # exec, priv, config, tp

    def prompt(self):
        h = self.dev["hostname"]
        return {"exec": f"{h}> ", "priv": f"{h}# ", "config": f"{h}(config)# ",
                "tp": f"{h}(config-ca-trustpoint)# "}[self.mode]

    def commit(self, rebind=None):
        c.save("running.json", self.run)
        iface = self.dev["tls_interface"]
        if rebind is None or self.run["ssl"].get(iface) == rebind:
            c.serve(self.dev["tls_port"], self.run["trustpoints"].get(self.run["ssl"].get(iface)))

    def handle(self, w):
        cmd = " ".join(w)
        if self.mode == "exec":
            if cmd in ("exit", "logout", "quit"):
                return "bye"
            if cmd == "enable":
                c.out("Password: ")
                if c.read_line(echo=False) == self.dev["enable_password"]:
                    c.say("")
                    self.mode = "priv"
                else:
                    c.say("", "% Invalid password")
                return None
            if cmd == "show clock":
                return c.clock(CLOCK)
            return c.say(INVALID)
        if cmd == "write memory":
            c.save("startup.json", self.run)
            return c.say("Building configuration...", "Cryptochecksum: 3d2f8a91 0c6e4b77 9a1f2e33 5b8c7d10", "", "[OK]")
        if self.mode == "priv":
            return self.priv(w, cmd)
        if cmd == "end":
            self.mode = "priv"
            return None
        if self.mode == "tp":
            if cmd == "exit":
                self.mode = "config"
            elif cmd == "enrollment terminal":
                pass
            else:
                return self.config(w, cmd)
            return None
        return self.config(w, cmd)

    def priv(self, w, cmd):
        tps = self.run["trustpoints"]
        if cmd in ("exit", "logout", "quit"):
            return "bye"
        if cmd == "show clock":
            return c.clock(CLOCK)
        if cmd == "configure terminal":
            self.mode = "config"
            return None
        if cmd == "show nameif":
            c.say(f"{'Interface':<25}{'Name':<25}Security")
            for name, hw in self.dev["interfaces"].items():
                c.say(f"{hw:<25}{name:<25}{0 if name == self.dev['tls_interface'] else 100:>3}")
            return None
        if cmd == "show running-config ssl":
            for iface, tp in sorted(self.run["ssl"].items()):
                c.say(f"ssl trust-point {tp} {iface}")
            return None
        if w[:4] == ["show", "running-config", "crypto", "ca"] and w[4:5] == ["trustpoint"] and len(w) <= 6:
            for name in ([w[5]] if len(w) == 6 else sorted(tps)):
                if name in tps:
                    c.say(f"crypto ca trustpoint {name}", " enrollment terminal", " crl configure")
            return None
        if w[:6] == ["show", "running-config", "crypto", "ca", "certificate", "chain"] and len(w) == 7:
            if w[6] in tps:
                c.say(*c.chain_lines("ca", w[6], tps[w[6]], "  "))
            return None
        if w[:4] == ["show", "crypto", "key", "mypubkey"] and len(w) == 5:
            for name, kind in sorted(self.run["keys"].items()):
                if kind == w[4]:
                    c.say("Key pair was generated at: 12:00:00 UTC Dec 13 2026", f"Key name: {name}",
                          " Usage: General Purpose Key", " Storage: config", "")
            return None
        return c.say(INVALID)

    def config(self, w, cmd):
        tps, keys = self.run["trustpoints"], self.run["keys"]
        if cmd == "exit":
            self.mode = "priv"
            return None
        if w[:3] == ["crypto", "ca", "trustpoint"] and len(w) == 4:
            self.mode = "tp"
            return self.open_trustpoint(w[3])
        if w[:2] == ["no", "crypto"] and w[2:4] == ["ca", "trustpoint"] and len(w) == 5:
            name = w[4]
            if name not in tps:
                return c.say(f"ERROR: Trustpoint {name} does not exist")
            using = [i for i, t in self.run["ssl"].items() if t == name]
            if using:
                return c.say(f"ERROR: Trustpoint {name} is in use by ssl trust-point on interface {using[0]}")
            c.say("WARNING: Removing an enrolled trustpoint will destroy all", "certificates received from the related",
                  "Certificate Authority.", "")
            if c.ask("Are you sure you want to do this? [yes/no]: ") == "yes":
                del tps[name]
                c.say("INFO: Be sure to ask the CA administrator to revoke your certificates.")
                c.save("running.json", self.run)
            return None
        if w[:3] == ["crypto", "ca", "authenticate"] and len(w) == 4:
            return self.authenticate(w[3])
        if w[:3] == ["crypto", "ca", "import"] and len(w) == 6 and w[4] == "pkcs12":
            return self.import_pkcs12(w[3], w[5])
        if w[:3] == ["crypto", "key", "zeroize"] and len(w) == 7 and w[4] == "label" and w[6] == "noconfirm":
            if keys.get(w[5]) != w[3]:
                return c.say(f"ERROR: No {w[3].upper()} key pair labelled {w[5]}")
            del keys[w[5]]
            return c.save("running.json", self.run)
        if w[:2] == ["ssl", "trust-point"] and len(w) == 4:
            name, iface = w[2], w[3]
            if iface not in self.dev["interfaces"]:
                return c.say(INVALID)
            if not (tps.get(name) or {}).get("cert"):
                return c.say(f"ERROR: Trustpoint {name} is not enrolled")
            self.run["ssl"][iface] = name
            return self.commit(rebind=name)
        return c.say(INVALID)

    def authenticate(self, name):
        tp = self.run["trustpoints"].get(name)
        if tp is None:
            return c.say(f"ERROR: Trustpoint {name} does not exist")
        c.say("Enter the base 64 encoded CA certificate.", 'End with the word "quit" on a line by itself')
        ca = c.one_certificate(c.read_paste()[0])
        if ca is None:
            return c.say("ERROR: Failed to parse or verify imported certificate")
        c.say("", "INFO: Certificate has the following attributes:", f"Fingerprint:     {c.fingerprint(ca, 'md5')}")
        if c.ask("Do you accept this certificate? [yes/no]: ") != "yes":
            return c.say("% Certificate not imported.")
        tp["cas"] = [ca]
        c.save("running.json", self.run)
        return c.say("", "Trustpoint CA certificate accepted.")

    def import_pkcs12(self, name, password):
        c.say("Enter the base 64 encoded pkcs12.", 'End with the word "quit" on a line by itself:')
        parts = c.read_pkcs12("".join(c.read_paste()[0]), password)
        if parts is None:
            return c.say("ERROR: Failed to parse pkcs12 message", "ERROR: Import PKCS12 operation failed")
        if name in self.run["keys"]:
            c.say(f"WARNING: The key pair {name} already exists.")
            if c.ask("Do you want to replace the existing key pair? [yes/no]: ") != "yes":
                return c.say("ERROR: Import PKCS12 operation failed")
        self.imported(name, parts)
        self.commit(rebind=name)
        return c.say("INFO: Import PKCS12 operation completed successfully")


if __name__ == "__main__":
    c.main(boot, Asa)
