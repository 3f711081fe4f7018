#!/usr/bin/env python3
"""Stand-in for Allegro's REST API and its OAuth device sign-in, for the program's REST client.

    python3 stubs/allegro/server.py [--port 18089] [--data data.json]

It serves one seller's delivery methods, offers, orders (checkout forms) and their shipments from
the data file beside it, and keeps in memory what is done through it: shipments added, offer stock,
publication. Sign-in is a plain stand-in: a device code is approved at once, and every token it
issues is accepted until the server stops. Point the program at it with the appSettings
AllegroApiUrl=http://127.0.0.1:PORT and AllegroAuthUrl=http://127.0.0.1:PORT/auth/oauth.
"""
import argparse
import json
import os
import re
import threading
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

HERE = os.path.dirname(os.path.abspath(__file__))
MEDIA_TYPE = "application/vnd.allegro.public.v1+json"
TOKEN_SECONDS = 43200

DATA = {}
TOKENS = {"access": set(), "refresh": set()}
LOCK = threading.Lock()


def new_tokens():
    access, refresh = "a-" + uuid.uuid4().hex, "r-" + uuid.uuid4().hex
    TOKENS["access"].add(access)
    TOKENS["refresh"].add(refresh)
    return {"access_token": access, "refresh_token": refresh, "token_type": "bearer", "expires_in": TOKEN_SECONDS, "scope": "allegro:api:sale:offers:write allegro:api:orders:write"}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, format, *args):
        pass

    def answer(self, status, body=None, media_type=MEDIA_TYPE):
        data = b"" if body is None else json.dumps(body, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", media_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def error(self, status, message):
        self.answer(status, {"errors": [{"code": str(status), "message": message, "userMessage": message}]})

    def body(self):
        length = int(self.headers.get("Content-Length") or 0)
        return self.rfile.read(length).decode("utf-8") if length else ""

    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")

    def do_PUT(self):
        self.route("PUT")

    def do_PATCH(self):
        self.route("PATCH")

    def route(self, method):
        url = urlparse(self.path)
        path, query = url.path.rstrip("/"), parse_qs(url.query)
        if path.startswith("/auth/oauth/"):
            return self.oauth(path[len("/auth/oauth/"):], parse_qs(self.body()))
        token = (self.headers.get("Authorization") or "")[len("Bearer "):]
        if token not in TOKENS["access"]:
            return self.answer(401, {"error": "invalid_token", "error_description": "Access token is not valid"}, "application/json")
        body = self.body()
        body = json.loads(body) if body else None
        with LOCK:
            for pattern, verb, action in ROUTES:
                m = re.fullmatch(pattern, path)
                if m and verb == method:
                    return action(self, query, body, *m.groups())
        self.error(404, "Nie znaleziono zasobu " + path)

    def oauth(self, step, form):
        if step == "device":
            code = uuid.uuid4().hex
            return self.answer(200, {"device_code": code, "user_code": code[:9].upper(), "verification_uri": "http://127.0.0.1/skojarz",
                                     "verification_uri_complete": "http://127.0.0.1/skojarz?code=" + code[:9].upper(), "expires_in": 3600, "interval": 1}, "application/json")
        grant = (form.get("grant_type") or [""])[0]
        if step == "token" and grant == "urn:ietf:params:oauth:grant-type:device_code" and form.get("device_code"):
            return self.answer(200, new_tokens(), "application/json")
        if step == "token" and grant == "refresh_token" and (form.get("refresh_token") or [""])[0] in TOKENS["refresh"]:
            TOKENS["refresh"].discard(form["refresh_token"][0])
            return self.answer(200, new_tokens(), "application/json")
        self.answer(400, {"error": "invalid_grant", "error_description": "Invalid grant"}, "application/json")

    # --- the API ------------------------------------------------------------------------------

    def me(self, query, body):
        self.answer(200, DATA["seller"])

    def delivery_methods(self, query, body):
        self.answer(200, {"deliveryMethods": DATA["deliveryMethods"]})

    def page(self, query, items):
        offset, limit = int((query.get("offset") or ["0"])[0]), int((query.get("limit") or ["100"])[0])
        return items[offset:offset + limit]

    def offers(self, query, body):
        offers = self.page(query, DATA["offers"])
        self.answer(200, {"offers": offers, "count": len(offers), "totalCount": len(DATA["offers"])})

    def checkout_forms(self, query, body):
        forms = self.page(query, DATA["checkoutForms"])
        self.answer(200, {"checkoutForms": forms, "count": len(forms), "totalCount": len(DATA["checkoutForms"])})

    def checkout_form(self, query, body, form_id):
        form = next((f for f in DATA["checkoutForms"] if f["id"] == form_id), None)
        if form is None:
            return self.error(404, "Nie znaleziono zamówienia " + form_id)
        self.answer(200, form)

    def shipments(self, query, body, form_id):
        self.answer(200, {"shipments": DATA["shipments"].get(form_id, [])})

    def add_shipment(self, query, body, form_id):
        form = next((f for f in DATA["checkoutForms"] if f["id"] == form_id), None)
        if form is None:
            return self.error(404, "Nie znaleziono zamówienia " + form_id)
        known = {line["id"] for line in form["lineItems"]}
        if not body or not body.get("waybill") or not body.get("carrierId") or not body.get("lineItems"):
            return self.error(422, "Brak numeru przesyłki, przewoźnika lub pozycji")
        if any(line.get("id") not in known for line in body["lineItems"]):
            return self.error(422, "Pozycja nie należy do zamówienia")
        shipment = {"id": "s-" + uuid.uuid4().hex[:8], "carrierId": body["carrierId"], "carrierName": body.get("carrierName"), "waybill": body["waybill"], "status": "", "lineItems": body["lineItems"]}
        DATA["shipments"].setdefault(form_id, []).append(shipment)
        self.answer(201, {"id": shipment["id"], "createdAt": form["updatedAt"]})

    def update_stock(self, query, body, offer_id):
        offer = next((o for o in DATA["offers"] if o["id"] == offer_id), None)
        if offer is None:
            return self.error(404, "Nie znaleziono oferty " + offer_id)
        available = (body or {}).get("stock", {}).get("available")
        if not isinstance(available, int) or available < 0:
            return self.error(422, "Nieprawidłowa liczba sztuk")
        offer["stock"]["available"] = available
        self.answer(200, offer)

    def publication(self, query, body, command_id):
        action = ((body or {}).get("publication") or {}).get("action")
        if action not in ("ACTIVATE", "END"):
            return self.error(422, "Nieznana akcja " + str(action))
        ids = [o["id"] for c in body.get("offerCriteria", []) for o in c.get("offers", [])]
        for offer in DATA["offers"]:
            if offer["id"] in ids:
                offer["publication"]["status"] = "ACTIVE" if action == "ACTIVATE" else "ENDED"
        self.answer(201, {"id": command_id, "taskCount": {"total": len(ids), "success": len(ids), "failed": 0}})

    def offer(self, query, body, offer_id):
        offer = next((o for o in DATA["offers"] if o["id"] == offer_id), None)
        if offer is None:
            return self.error(404, "Nie znaleziono oferty " + offer_id)
        self.answer(200, offer)


ROUTES = [
    (r"/me", "GET", Handler.me),
    (r"/sale/delivery-methods", "GET", Handler.delivery_methods),
    (r"/sale/offers", "GET", Handler.offers),
    (r"/sale/product-offers/([^/]+)", "GET", Handler.offer),
    (r"/sale/product-offers/([^/]+)", "PATCH", Handler.update_stock),
    (r"/sale/offer-publication-commands/([^/]+)", "PUT", Handler.publication),
    (r"/order/checkout-forms", "GET", Handler.checkout_forms),
    (r"/order/checkout-forms/([^/]+)", "GET", Handler.checkout_form),
    (r"/order/checkout-forms/([^/]+)/shipments", "GET", Handler.shipments),
    (r"/order/checkout-forms/([^/]+)/shipments", "POST", Handler.add_shipment),
]


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=18089)
    parser.add_argument("--data", default=os.path.join(HERE, "data.json"))
    args = parser.parse_args()
    with open(args.data, encoding="utf-8") as f:
        DATA.update(json.load(f))
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print("Allegro stand-in on http://127.0.0.1:%d" % args.port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
