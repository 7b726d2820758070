#!/usr/bin/env python3
"""Un faux 1fichier, local, pour essayer Nuage Facile : ce n'est PAS 1fichier.

Un mandataire HTTPS sur cette machine : Nuage Facile garde ses vraies adresses
(api.1fichier.com, up-1.1fichier.com, a-1.1fichier.com) et passe par lui grâce à
HTTPS_PROXY et SSL_CERT_FILE. Il tient un seul compte, en mémoire (le contenu des
fichiers dans --dossier), et ne répond qu'aux appels que le programme fait.

    python3 stubs/unfichier.py [--port 8787] [--dossier DIR] [--cle CLE]
                               [--comptes a@x.example,b@y.example] [--gratuit]
"""
import argparse, datetime, hashlib, http.server, json, mimetypes, os, re, secrets
import shutil, ssl, string, subprocess, sys, tempfile, threading

try:
    from zoneinfo import ZoneInfo
    PARIS = ZoneInfo("Europe/Paris")
except Exception:
    PARIS = datetime.timezone.utc

arg = argparse.ArgumentParser(description="Faux 1fichier local pour Nuage Facile")
arg.add_argument("--port", type=int, default=8787)
arg.add_argument("--dossier")
arg.add_argument("--cle")
arg.add_argument("--comptes", default="")
arg.add_argument("--gratuit", action="store_true")
opt = arg.parse_args()
DOSSIER = os.path.abspath(opt.dossier or tempfile.mkdtemp(prefix="unfichier-"))
os.makedirs(os.path.join(DOSSIER, "fichiers"), exist_ok=True)
CLE = opt.cle or secrets.token_hex(16)
COMPTES = {c.strip().lower() for c in opt.comptes.split(",") if c.strip()}


def certificats():
    """Une autorité, et un certificat pour 1fichier.com et *.1fichier.com signé par elle."""
    d = lambda n: os.path.join(DOSSIER, n)
    ssl_ = lambda *a: subprocess.run(["openssl", *a], check=True, capture_output=True)
    ssl_("req", "-x509", "-newkey", "rsa:2048", "-nodes", "-keyout", d("ca.key"), "-out", d("ca.pem"),
         "-days", "30", "-subj", "/CN=Faux 1fichier (essais Nuage Facile)",
         "-addext", "basicConstraints=critical,CA:TRUE", "-addext", "keyUsage=critical,keyCertSign,cRLSign")
    ssl_("req", "-newkey", "rsa:2048", "-nodes", "-keyout", d("serveur.key"), "-out", d("serveur.csr"),
         "-subj", "/CN=1fichier.com")
    with open(d("ext.cnf"), "w") as f:
        f.write("subjectAltName=DNS:1fichier.com,DNS:*.1fichier.com\nextendedKeyUsage=serverAuth\n")
    ssl_("x509", "-req", "-in", d("serveur.csr"), "-CA", d("ca.pem"), "-CAkey", d("ca.key"),
         "-CAcreateserial", "-out", d("serveur.pem"), "-days", "30", "-extfile", d("ext.cnf"))
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.load_cert_chain(d("serveur.pem"), d("serveur.key"))
    return ctx


def maintenant():
    return datetime.datetime.now(PARIS).strftime("%Y-%m-%d %H:%M:%S")


def lettres(n):
    return "".join(secrets.choice(string.ascii_lowercase + string.digits) for _ in range(n))


class Refus(Exception):
    pass


# Le compte : dossiers (0 est la racine), fichiers par lien, jetons de téléchargement, envois.
verrou = threading.Lock()
dossiers = {0: {"id": 0, "name": "", "parent": None, "date": maintenant(), "shares": [], "lien": None}}
fichiers = {}
jetons = {}
envois = {}
prochain = [1000]


def dossier(ident):
    d = dossiers.get(int(ident)) if str(ident).lstrip("-").isdigit() else None
    if d is None:
        raise Refus("Folder not found #601")
    return d


def fichier(url):
    if url not in fichiers:
        raise Refus("File not found #611")
    return fichiers[url]


def item(f):
    return {"url": f["url"], "filename": f["filename"], "size": f["size"], "date": f["date"],
            "content-type": f["type"], "checksum": f["checksum"], "pass": 0}


def sous(d):
    r = {"id": d["id"], "name": d["name"], "create_date": d["date"], "pass": 0,
         "shares": [{"email": e, "rw": rw, "hide_links": 0} for e, rw in d["shares"]]}
    if d["lien"]:
        r["shared"] = d["lien"]
    return r


def dessous(ident):
    """Ce dossier et tous ceux qu'il contient."""
    tout, voir = set(), [ident]
    while voir:
        i = voir.pop()
        tout.add(i)
        voir += [d["id"] for d in dossiers.values() if d["parent"] == i]
    return tout


def api(chemin, q):
    if chemin == "user/info.cgi":
        return {"offer": 0 if opt.gratuit else 1, "hot_storage": 0,
                "cold_storage": sum(f["size"] for f in fichiers.values()), "allowed_cold_storage": 1,
                "subscription_end": "" if opt.gratuit else "2027-12-31 00:00:00",
                "overquota": 0, "upload_forbidden": 0}
    if chemin == "folder/ls.cgi":
        d = dossier(q.get("folder_id", 0))
        r = {"folder_id": d["id"], "name": d["name"],
             "sub_folders": [sous(x) for x in dossiers.values() if x["parent"] == d["id"]]}
        if int(q.get("files", 0)) == 1:
            r["items"] = [item(f) for f in fichiers.values() if f["folder"] == d["id"]]
        return r
    if chemin == "file/ls.cgi":
        ident = int(q.get("folder_id", 0))
        return {"items": [item(f) for f in fichiers.values() if ident == -1 or f["folder"] == dossier(ident)["id"]]}
    if chemin == "folder/mkdir.cgi":
        parent = dossier(q.get("parent", 0))
        nom = str(q.get("name", "")).strip()
        if not nom:
            raise Refus("Invalid name #631")
        prochain[0] += 1
        dossiers[prochain[0]] = {"id": prochain[0], "name": nom, "parent": parent["id"],
                                 "date": maintenant(), "shares": [], "lien": None}
        return {"folder_id": prochain[0], "name": nom}
    if chemin == "folder/mv.cgi":
        d = dossier(q.get("folder_id"))
        if d["id"] == 0:
            raise Refus("Root folder cannot be changed #632")
        if "name" in q:
            d["name"] = str(q["name"]).strip()
        if "destination" in q:
            cible = dossier(q["destination"])
            if cible["id"] in dessous(d["id"]):
                raise Refus("Cannot move a folder into itself #633")
            d["parent"] = cible["id"]
        return {}
    if chemin == "folder/rm.cgi":
        d = dossier(q.get("folder_id"))
        if d["id"] == 0:
            raise Refus("Root folder cannot be removed #634")
        if any(x["parent"] == d["id"] for x in dossiers.values()) or any(f["folder"] == d["id"] for f in fichiers.values()):
            raise Refus("Folder not empty #635")
        del dossiers[d["id"]]
        return {}
    if chemin == "folder/share.cgi":
        d = dossier(q.get("folder_id"))
        if d["id"] == 0:
            raise Refus("Root folder cannot be shared #641")
        partages = [(str(e.get("email", "")).strip().lower(), 1 if int(e.get("share_rw", 0)) else 0)
                    for e in q.get("emails", [])]
        for e, _ in partages:
            if e not in COMPTES:
                raise Refus(f"Email {e} is not a 1fichier account #443")
        d["shares"] = partages
        d["lien"] = d["lien"] or ("https://1fichier.com/dir/" + lettres(8) if partages else None)
        return {}
    if chemin == "file/rename.cgi":
        for u in q.get("urls", []):
            fichier(u.get("url"))["filename"] = str(u.get("filename", "")).strip()
        return {"renamed": len(q.get("urls", []))}
    if chemin == "file/mv.cgi":
        cible = dossier(q.get("destination"))
        for u in q.get("urls", []):
            fichier(u)["folder"] = cible["id"]
        return {"moved": len(q.get("urls", []))}
    if chemin == "file/rm.cgi":
        for u in q.get("files", []):
            f = fichier(u.get("url"))
            del fichiers[f["url"]]
            os.remove(f["chemin"])
        return {"removed": len(q.get("files", []))}
    if chemin == "download/get_token.cgi":
        if opt.gratuit:
            raise Refus("Must be a premium user #451")
        f = fichier(q.get("url"))
        jeton = lettres(24)
        jetons[jeton] = f["url"]
        return {"url": "https://a-1.1fichier.com/" + jeton}
    if chemin == "upload/get_upload_server.cgi":
        ident = lettres(10)
        envois[ident] = None
        return {"url": "up-1.1fichier.com", "id": ident}
    raise Refus("Unknown command #400")


def multipart(corps, type_):
    """Les champs d'un formulaire multipart : {nom: (nom de fichier, octets)}."""
    m = re.search(r'boundary="?([^";]+)"?', type_ or "")
    if not m:
        raise Refus("Bad form #661")
    champs = {}
    for part in corps.split(b"--" + m.group(1).encode())[1:]:
        if part.startswith(b"--"):
            break
        tete, _, contenu = part.partition(b"\r\n\r\n")
        tete = tete.decode("utf-8", "replace")
        nom = re.search(r'\bname="([^"]*)"', tete)
        nom_fichier = re.search(r'filename="([^"]*)"', tete)
        if nom:
            champs[nom.group(1)] = (nom_fichier.group(1) if nom_fichier else None, contenu[:-2])
    return champs


class Tls(http.server.BaseHTTPRequestHandler):
    """Ce qui arrive dans le tunnel, déchiffré : API, serveur d'envoi, serveur de téléchargement."""
    protocol_version = "HTTP/1.1"

    def log_message(self, *a):
        pass

    def repondre(self, code, corps, type_="application/json", entetes=()):
        octets = corps if isinstance(corps, bytes) else json.dumps(corps, ensure_ascii=False).encode()
        self.send_response(code)
        self.send_header("Content-Type", type_)
        self.send_header("Content-Length", str(len(octets)))
        for k, v in entetes:
            self.send_header(k, v)
        self.end_headers()
        self.wfile.write(octets)

    def corps(self):
        return self.rfile.read(int(self.headers.get("Content-Length") or 0))

    def autorise(self):
        return self.headers.get("Authorization", "") == "Bearer " + CLE

    def do_POST(self):
        hote = (self.headers.get("Host") or "").split(":")[0]
        corps = self.corps()
        if not self.autorise():
            return self.repondre(401, {"status": "KO", "message": "Not authenticated #247"})
        try:
            with verrou:
                if hote == "api.1fichier.com" and self.path.startswith("/v1/"):
                    q = json.loads(corps or b"{}")
                    return self.repondre(200, {"status": "OK", **api(self.path[4:].split("?")[0], q)})
                m = re.fullmatch(r"/upload\.cgi\?id=(\w+)", self.path)
                if hote.startswith("up-") and m and m.group(1) in envois:
                    self.recevoir(m.group(1), multipart(corps, self.headers.get("Content-Type")))
                    return self.repondre(302, b"", "text/plain", [("Location", "/end.pl?xid=" + m.group(1))])
            self.repondre(404, {"status": "KO", "message": "Not found #404"})
        except (Refus, ValueError, KeyError, TypeError, AttributeError) as e:
            self.repondre(200, {"status": "KO", "message": str(e) if isinstance(e, Refus) else "Bad request #400"})

    def recevoir(self, ident, champs):
        cible = dossier(champs.get("did", (None, b"0"))[1].decode() or 0)
        nom, contenu = champs.get("file[]", (None, None))
        if not nom or contenu is None:
            raise Refus("No file #662")
        url = "https://1fichier.com/?" + lettres(20)
        chemin = os.path.join(DOSSIER, "fichiers", lettres(16))
        with open(chemin, "wb") as f:
            f.write(contenu)
        fichiers[url] = {"url": url, "filename": nom, "size": len(contenu), "date": maintenant(),
                         "type": mimetypes.guess_type(nom)[0] or "application/octet-stream",
                         "checksum": hashlib.sha256(contenu).hexdigest(), "folder": cible["id"], "chemin": chemin}
        envois[ident] = url

    def do_GET(self):
        hote = (self.headers.get("Host") or "").split(":")[0]
        m = re.fullmatch(r"/end\.pl\?xid=(\w+)", self.path)
        if hote.startswith("up-") and m:
            with verrou:
                f = fichiers.get(envois.get(m.group(1)) or "")
            liens = [{"download": f["url"], "filename": f["filename"], "size": f["size"]}] if f else []
            return self.repondre(200, {"incoming": 0, "links": liens})
        with verrou:
            f = fichiers.get(jetons.pop(self.path.strip("/"), None) or "") if hote.startswith("a-") else None
        if f is None:
            return self.repondre(404, b"Lien inconnu ou deja servi", "text/plain")
        taille, debut = f["size"], 0
        m = re.fullmatch(r"bytes=(\d+)-", self.headers.get("Range") or "")
        if m:
            debut = int(m.group(1))
            if debut >= taille:
                return self.repondre(416, b"", "text/plain", [("Content-Range", f"bytes */{taille}")])
        self.send_response(206 if m else 200)
        self.send_header("Content-Type", f["type"])
        self.send_header("Content-Length", str(taille - debut))
        if m:
            self.send_header("Content-Range", f"bytes {debut}-{taille - 1}/{taille}")
        self.end_headers()
        with open(f["chemin"], "rb") as source:
            source.seek(debut)
            shutil.copyfileobj(source, self.wfile, 1 << 20)


class Mandataire(http.server.BaseHTTPRequestHandler):
    """Le mandataire : seul CONNECT vers 1fichier.com et ses sous-domaines, port 443."""
    protocol_version = "HTTP/1.1"

    def log_message(self, *a):
        pass

    def do_CONNECT(self):
        hote, _, port = self.path.rpartition(":")
        if port != "443" or not (hote == "1fichier.com" or hote.endswith(".1fichier.com")):
            self.send_response(403, "Seul 1fichier.com passe ici")
            self.send_header("Content-Length", "0")
            self.end_headers()
            self.close_connection = True
            return
        self.send_response(200, "Connection established")
        self.end_headers()
        self.close_connection = True
        try:
            tls = CONTEXTE.wrap_socket(self.connection, server_side=True)
            Tls(tls, self.client_address, self.server)
        except (ssl.SSLError, OSError):
            pass

    def do_GET(self):
        self.send_response(403, "Seul CONNECT vers 1fichier.com passe ici")
        self.send_header("Content-Length", "0")
        self.end_headers()

    do_POST = do_GET


CONTEXTE = certificats()
serveur = http.server.ThreadingHTTPServer(("127.0.0.1", opt.port), Mandataire)
serveur.daemon_threads = True
print(f"HTTPS_PROXY=http://127.0.0.1:{opt.port} SSL_CERT_FILE={os.path.join(DOSSIER, 'ca.pem')}", flush=True)
if not opt.cle:
    print("clé API du compte : " + CLE, file=sys.stderr, flush=True)
serveur.serve_forever()
