#!/usr/bin/env python3
"""Stand-in for the Frankfurter exchange-rate service (api.frankfurter.app), used by
FrankfurterExchangeRateProvider through WORLDWATCH_FX_BASE_URL.

Answers GET /latest?from=USD&to=JPY (also ?base=...&symbols=...) from a rates file holding one
base currency's rates, e.g. {"base": "EUR", "date": "2026-12-17", "rates": {"JPY": 162.3, ...}}:
the requested base and quote rates are worked out from it as cross rates.

Usage: python3 stubs/fx_rates_server.py [--port N] [--rates FILE]
Binds 127.0.0.1; port 0 (the default) picks a free port. Prints the port on its first line.
"""
import argparse
import json
import os
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs, urlparse


def load_rates(path):
    with open(path, encoding="utf-8") as rates_file:
        data = json.load(rates_file)
    rates = {code.upper(): float(rate) for code, rate in data["rates"].items()}
    rates[data["base"].upper()] = 1.0
    return data["date"], rates


def make_handler(rates_path):
    class Handler(BaseHTTPRequestHandler):
        def do_GET(self):
            url = urlparse(self.path)
            if url.path.rstrip("/") != "/latest":
                return self.reply(404, {"message": "not found"})
            query = parse_qs(url.query)
            # The file is read on every request, so editing it changes the next answer.
            date, rates = load_rates(rates_path)
            base = (query.get("from") or query.get("base") or ["EUR"])[0].upper()
            wanted = (query.get("to") or query.get("symbols") or [",".join(rates)])[0].upper().split(",")
            if base not in rates or any(code not in rates for code in wanted):
                return self.reply(404, {"message": "not found"})
            quotes = {code: round(rates[code] / rates[base], 5) for code in wanted if code != base}
            self.reply(200, {"amount": 1.0, "base": base, "date": date, "rates": quotes})

        def reply(self, status, body):
            payload = json.dumps(body).encode("utf-8")
            self.send_response(status)
            self.send_header("Content-Type", "application/json")
            self.send_header("Content-Length", str(len(payload)))
            self.end_headers()
            self.wfile.write(payload)

    return Handler


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=0)
    parser.add_argument("--rates", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "fx-rates.json"))
    args = parser.parse_args()
    server = HTTPServer(("127.0.0.1", args.port), make_handler(args.rates))
    print(f"Serving FX rates on 127.0.0.1 port {server.server_port}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
