"""Stand-in for the support panel server (https://painel.suporte.example/api/app.php), which
can't be had here. It answers the actions the client and the installer call, with state kept in
memory: companies (and any device tokens they list) come from empresas.json; enrollment tokens,
login tokens and tickets are made while it runs. It also
serves the brand's logo and, for download.anydesk.com, the signed AnyDesk stand-in.

python3 painel.py --cert server.pem --key server.key [--anydesk AnyDesk.exe] [--port 443]"""
import argparse
import datetime
import itertools
import json
import os
import re
import secrets
import ssl
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))
HOST = "painel.suporte.example"

with open(os.path.join(HERE, "empresas.json"), encoding="utf-8") as source:
    COMPANIES = json.load(source)["empresas"]
device_tokens = {t: c["id"] for c in COMPANIES for t in c.get("tokens", [])}  # cliente_token -> company id, also from enrollment
manager_tokens = {}  # X-Central-Token -> company id, from login
tickets = []
restarts = []
protocols = itertools.count(1)
lock = threading.Lock()


class Refused(Exception):
    pass


def company(company_id):
    return next(c for c in COMPANIES if c["id"] == company_id)


def device_company(body):
    """A device is known by a token that enrollment stored, or by its company's device key."""
    token = body.get("cliente_token") or ""
    if token in device_tokens:
        return company(device_tokens[token])
    key = body.get("chave_cliente") or ""
    for c in COMPANIES:
        if key and key == c.get("chave_dispositivo"):
            return c
    raise Refused("Dispositivo não autorizado. Reinstale a Central de Suporte.")


def manager_company(headers):
    token = headers.get("X-Central-Token") or ""
    if token not in manager_tokens:
        raise Refused("Sessão expirada. Entre novamente.")
    return company(manager_tokens[token])


def categories(c):
    return [{"id": k["id"], "nome": k["nome"]} for k in c["categorias"]]


def new_ticket(c, body, origin):
    for field in ("titulo", "descricao"):
        if not str(body.get(field) or "").strip():
            raise Refused("Informe título e descrição.")
    names = {k["id"]: k["nome"] for k in c["categorias"]}
    now = datetime.datetime.now()
    ticket = {
        "empresa": c["id"],
        "protocolo": "%d%06d" % (now.year, next(protocols)),
        "titulo": body["titulo"],
        "descricao": body["descricao"],
        "categoria": names.get(int(body.get("categoria_id") or 0), "Sem categoria"),
        "prioridade": body.get("prioridade") or "MEDIA",
        "status": "ABERTO",
        "created_at": now.strftime("%d/%m/%Y %H:%M"),
        "origem": origin,
        "resumo_maquina": body.get("resumo_maquina") or "",
    }
    tickets.append(ticket)
    return {"protocolo": ticket["protocolo"]}


def handle(action, body, headers, address):
    if action in ("registrar_dispositivo", "heartbeat"):
        c = device_company(body)
        reply = {"ip_publico": address}
        if action == "registrar_dispositivo":
            reply["categorias"] = categories(c)
        return reply
    if action == "abrir_chamado_dispositivo":
        c = device_company(body)
        if not str(body.get("solicitante") or "").strip():
            raise Refused("Informe quem está solicitando.")
        return new_ticket(c, body, "estação " + str(body.get("solicitante")))
    if action == "registrar_reinicio":
        c = device_company(body)
        restarts.append((c["id"], body.get("instalacao_id")))
        return {}
    if action == "ativar_instalacao":
        c = next((c for c in COMPANIES if c["codigo_ativacao"] == (body.get("codigo") or "").strip()), None)
        if c is None:
            raise Refused("Código de ativação inválido.")
        if not re.fullmatch("[a-f0-9]{64}", body.get("cliente_token") or ""):
            raise Refused("Credencial da instalação inválida.")
        device_tokens[body["cliente_token"]] = c["id"]
        return {"cliente_id": c["id"], "empresa": c["nome"]}
    if action == "login":
        for c in COMPANIES:
            for m in c["gestores"]:
                if m["usuario"] == body.get("usuario") and m["senha"] == body.get("senha"):
                    token = secrets.token_hex(32)
                    manager_tokens[token] = c["id"]
                    brand = {k: c[k] for k in ("nome", "texto_suporte", "cor_primaria", "cor_destaque")}
                    brand["logo_url"] = "https://%s/logo.png" % HOST
                    return {"token": token, "marca": brand, "categorias": categories(c)}
        raise Refused("Usuário ou senha inválidos.")
    if action == "abrir_chamado":
        c = manager_company(headers)
        return new_ticket(c, body, "gestor " + str(body.get("equipamento") or ""))
    if action == "listar_chamados":
        c = manager_company(headers)
        fields = ("protocolo", "titulo", "categoria", "prioridade", "status", "created_at")
        return {"chamados": [{k: t[k] for k in fields} for t in reversed(tickets) if t["empresa"] == c["id"]]}
    raise Refused("Ação desconhecida: %s." % action)


class Handler(BaseHTTPRequestHandler):
    anydesk = None

    def send(self, status, content_type, data):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        host = (self.headers.get("Host") or "").split(":")[0]
        if host == HOST and self.path == "/logo.png":
            with open(os.path.join(HERE, "logo.png"), "rb") as logo:
                return self.send(200, "image/png", logo.read())
        if host == "download.anydesk.com" and self.path == "/AnyDesk.exe" and self.anydesk:
            with open(self.anydesk, "rb") as program:
                return self.send(200, "application/octet-stream", program.read())
        self.send(404, "text/plain", b"not found")

    def do_POST(self):
        if self.path != "/api/app.php":
            return self.send(404, "text/plain", b"not found")
        try:
            body = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"{}")
            with lock:
                reply = dict(handle(body.get("action"), body, self.headers, self.client_address[0]), ok=True)
        except Refused as refused:
            reply = {"ok": False, "error": str(refused)}
        self.send(200, "application/json; charset=utf-8", json.dumps(reply).encode("utf-8"))


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--cert", required=True)
    parser.add_argument("--key", required=True)
    parser.add_argument("--anydesk")
    parser.add_argument("--port", type=int, default=443)
    args = parser.parse_args()
    Handler.anydesk = args.anydesk
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(args.cert, args.key)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
