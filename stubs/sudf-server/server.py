#!/usr/bin/env python3
"""Stand-in for the update web service (GetUpdatesBySysId, GetPrinterUpdates).

Python 3 standard library only. Listens on 127.0.0.1 and answers POST <any prefix>/GetUpdatesBySysId
and POST <any prefix>/GetPrinterUpdates from a catalog file, by the request's fields. The API key and
request signature are not checked.

Catalog: {"Updates": [SUDFUpdate fields + "SysIds": [...], optional "OS"], "PrinterUpdates": [PrinterUpdate fields]}

    python3 server.py --port 8080 --catalog catalog.json     (port 0 takes a free port)
"""
import argparse
import json
from http.server import BaseHTTPRequestHandler, HTTPServer

CATALOG_ONLY = ("SysIds", "OS")


def fault(field):
    return [{"ReturnCode": "400", "FieldName": field, "ErrorType": "MissingValue",
             "StatusText": field + " is required"}]


def get_updates(catalog, req):
    if not req.get("SysId"):
        return {"Sequence": 0, "Updates": [], "FaultItemList": fault("SysId")}
    updates = [{k: v for k, v in u.items() if k not in CATALOG_ONLY}
               for u in catalog.get("Updates", [])
               if req["SysId"] in u.get("SysIds", []) and ("OS" not in u or u["OS"] == req.get("OS"))]
    return {"Sequence": 0, "Updates": updates, "FaultItemList": []}


def get_printer_updates(catalog, req):
    if not req.get("productNumber"):
        return {"Sequence": 0, "PrinterUpdates": [], "FaultItemList": fault("productNumber")}
    updates = [u for u in catalog.get("PrinterUpdates", []) if u.get("ProductNumber") == req["productNumber"]]
    return {"Sequence": 0, "PrinterUpdates": updates, "FaultItemList": []}


APIS = {"GetUpdatesBySysId": get_updates, "GetPrinterUpdates": get_printer_updates}


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        api = APIS.get(self.path.rstrip("/").rsplit("/", 1)[-1])
        if api is None:
            self.send_error(404)
            return
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        try:
            req = json.loads(body or b"{}")
        except ValueError:
            self.send_error(400)
            return
        with open(self.server.catalog, encoding="utf-8") as f:
            catalog = json.load(f)
        data = json.dumps(api(catalog, req)).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=8080)
    parser.add_argument("--catalog", required=True)
    args = parser.parse_args()
    server = HTTPServer(("127.0.0.1", args.port), Handler)
    server.catalog = args.catalog
    print("listening on http://127.0.0.1:%d" % server.server_port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
