#!/usr/bin/python3
"""Stand-in for a Cisco IOS-XE router's CLI over SSH, for the agent's Cisco-IOS installer (018 CiscoIosCliClient).

  ios.py --boot DIR --tls-port N [--hostname router]
      makes a factory-fresh router in DIR: a self-signed trustpoint TP-self-signed-1 as `ip http secure-trustpoint`,
      and the HTTPS server serving it on 127.0.0.1:N.
  ios.py   (as the login shell of the sshd user, with CISCO_STATE=DIR)
      the CLI of a privilege-15 account: `router#`, `configure terminal`, the crypto pki / ip http / write memory
      commands the installer sends. A PKCS#12 paste longer than the terminal buffer (7744 Base64 characters, with its
      line breaks and the closing quit) is read cut, and the import fails as corrupt. Rejections are `% ...` lines.
See cisco_cli.py for the state files.
"""
import argparse
import os
import sys

sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))
import cisco_cli as c  # noqa: E402

INVALID = "% Invalid input detected at '^' marker."
BUFFER = 7744 + (7744 + 63) // 64 + len("quit\n")


def boot(argv):
    p = argparse.ArgumentParser(prog="ios.py --boot")
    p.add_argument("--boot", required=True)
    p.add_argument("--tls-port", type=int, required=True)
    p.add_argument("--hostname", default="router")
    a = p.parse_args(argv)
    c.boot(a.boot, {"hostname": a.hostname, "tls_port": a.tls_port}, "TP-self-signed-1", "IOS-Self-Signed-Certificate-1",
           http_trustpoint="TP-self-signed-1", http_secure_server=True)


class Ios(c.Shell):
    def __init__(self):
        super().__init__()
        self.mode = "priv"  # priv, config, tp

    def prompt(self):
        h = self.dev["hostname"]
        return {"priv": f"{h}#", "config": f"{h}(config)#", "tp": f"{h}(ca-trustpoint)#"}[self.mode]

    def restart_https(self):
        c.save("running.json", self.run)
        on = self.run["http_secure_server"]
        c.serve(self.dev["tls_port"], self.run["trustpoints"].get(self.run["http_trustpoint"]) if on else None)

    def handle(self, w):
        cmd = " ".join(w)
        if cmd == "write memory":
            c.save("startup.json", self.run)
            return c.say("Building configuration...", "[OK]")
        if self.mode == "priv":
            return self.priv(w, cmd)
        if cmd == "end":
            self.mode = "priv"
            return None
        if self.mode == "tp":
            if cmd == "exit":
                self.mode = "config"
                return None
            if cmd in ("enrollment terminal", "revocation-check none"):
                return None
        return self.config(w, cmd)

    def priv(self, w, cmd):
        tps = self.run["trustpoints"]
        if cmd in ("exit", "logout", "quit"):
            return "bye"
        if cmd == "show clock":
            return c.clock("*%H:%M:%S.000 UTC %a %b %d %Y")
        if cmd == "configure terminal":
            c.say("Enter configuration commands, one per line.  End with CNTL/Z.")
            self.mode = "config"
            return None
        if w[:4] == ["show", "crypto", "pki", "trustpoints"] and len(w) <= 5:
            for name in ([w[4]] if len(w) == 5 else sorted(tps)):
                tp = tps.get(name)
                if tp is not None:
                    c.say(f"Trustpoint {name}:")
                    if tp.get("cert"):
                        c.say("    Subject Name:", f"    {c.subject(tp['cert'])}",
                              f"          Serial Number (hex): {c.serial(tp['cert'])}", "    Certificate configured.")
                    c.say("")
            return None
        if cmd.startswith("show running-config | section crypto pki certificate chain ") and len(w) == 9:
            if w[8] in tps:
                c.say(*c.chain_lines("pki", w[8], tps[w[8]], "  \t"))
            return None
        if cmd == "show running-config | include ip http secure-trustpoint":
            if self.run["http_trustpoint"]:
                c.say(f"ip http secure-trustpoint {self.run['http_trustpoint']}")
            return None
        return c.say(INVALID)

    def config(self, w, cmd):
        tps = self.run["trustpoints"]
        if cmd == "exit":
            self.mode = "priv"
            return None
        if w[:3] == ["crypto", "pki", "trustpoint"] and len(w) == 4:
            self.mode = "tp"
            return self.open_trustpoint(w[3])
        if w[:4] == ["no", "crypto", "pki", "trustpoint"] and len(w) == 5:
            name = w[4]
            if name not in tps:
                return c.say(f"% Trustpoint {name} does not exist")
            if self.run["http_trustpoint"] == name:
                return c.say(f"% Trustpoint {name} is in use by the HTTP secure server")
            c.say("% Removing an enrolled trustpoint will destroy all certificates",
                  " received from the related Certificate Authority.", "")
            if c.ask("Are you sure you want to do this? [yes/no]: ") == "yes":
                del tps[name]
                c.say("% Be sure to ask the CA administrator to revoke your certificates.")
                c.save("running.json", self.run)
            return None
        if w[:3] == ["crypto", "pki", "authenticate"] and len(w) == 4:
            return self.authenticate(w[3])
        if w[:3] == ["crypto", "pki", "import"] and w[4:7] == ["pkcs12", "terminal", "password"] and len(w) == 8:
            return self.import_pkcs12(w[3], w[7])
        if w[:3] == ["ip", "http", "secure-trustpoint"] and len(w) == 4:
            if not (tps.get(w[3]) or {}).get("cert"):
                return c.say(f"% Trustpoint {w[3]} is not enrolled")
            self.run["http_trustpoint"] = w[3]
            return c.save("running.json", self.run)
        if cmd == "no ip http secure-server":
            self.run["http_secure_server"] = False
            return self.restart_https()
        if cmd == "ip http secure-server":
            self.run["http_secure_server"] = True
            return self.restart_https()
        return c.say(INVALID)

    def authenticate(self, name):
        tp = self.run["trustpoints"].get(name)
        if tp is None:
            return c.say(f"% Trustpoint {name} does not exist")
        c.say("", "Enter the base 64 encoded CA certificate.", 'End with a blank line or the word "quit" on a line by itself', "")
        ca = c.one_certificate(c.read_paste(blank_ends=True)[0])
        if ca is None:
            return c.say("% Error in receiving Certificate Authority certificate")
        c.say("Certificate has the following attributes:", f"       Fingerprint MD5: {c.fingerprint(ca, 'md5')}",
              f"      Fingerprint SHA1: {c.fingerprint(ca, 'sha1')}", "")
        if c.ask("% Do you accept this certificate? [yes/no]: ") != "yes":
            return c.say("% Aborting Service Authentication")
        tp["cas"] = [ca]
        c.save("running.json", self.run)
        return c.say("Trustpoint CA certificate accepted.", "% Certificate successfully imported")

    def import_pkcs12(self, name, password):
        c.say("Enter the base 64 encoded pkcs12.", 'End with a blank line or the word "quit" on a line by itself:')
        lines, size = c.read_paste(blank_ends=True)
        text = "".join(lines)
        if size > BUFFER:
            text = text[:7744]  # what the terminal buffer kept
        parts = c.read_pkcs12(text, password)
        if parts is None:
            return c.say("% Error: failed to read corrupted PKCS12", "% PKCS #12 import failed.")
        if name in self.run["keys"]:
            c.say(f"% You already have RSA or EC keys named {name}.",
                  "% If you replace them, all router certs issued using these keys", "% will be removed.")
            if c.ask("% Do you want to replace them? [yes/no]: ") != "yes":
                return c.say("% Key name is already in use", "% PKCS #12 import failed.")
        cas = parts[2]
        if cas and not c.is_self_signed(cas[-1]):
            c.say("% The CA cert is not self-signed.", "% Do you also want to create trustpoints for CAs higher in")
            c.ask("% the hierarchy? [yes/no]: ")
        self.imported(name, parts)
        c.save("running.json", self.run)
        if self.run["http_trustpoint"] == name and self.run["http_secure_server"]:
            self.restart_https()
        return c.say("CRYPTO_PKI: Imported PKCS12 file successfully.")


if __name__ == "__main__":
    c.main(boot, Ios)
