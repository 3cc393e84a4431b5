#!/usr/bin/env python3
"""Stand-in for the business server's "tortador" JSON API (the server is not on these machines).

Does the real work on the records of data.json (loaded at start, kept in memory): sessions,
filtered lists, creation and updates, purchases and consignments with their stock, validation
errors and labels. Run: python3 server.py PORT
"""
import base64, json, os, sys, uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

RECORDS = json.load(open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "data.json"), encoding="utf-8"))
SESSIONS = set()
REMOTE_CALLS = {"get_product_type": "product_types", "get_brand": "brands", "get_style": "styles",
                "get_collection": "collections", "get_payment_type": "payment_types"}


class ApiError(Exception):
    def __init__(self, status, name, message, validation_errors=None):
        Exception.__init__(self, message)
        self.status, self.name, self.validation_errors = status, name, validation_errors


def validation_error(errors):
    return ApiError(400, "ModelValidationError", "The model is not valid", errors)


def next_id():
    return 1 + max(record["object_id"] for records in RECORDS.values() for record in records if "object_id" in record)


def find(collection, object_id):
    for record in RECORDS[collection]:
        if str(record["object_id"]) == str(object_id):
            return record
    return None


def existing(collection, object_id):
    record = find(collection, object_id)
    if record is None:
        raise ApiError(404, "NotFoundError", "No %s with id %s" % (collection, object_id))
    return record


def inventory_line(item, site):
    for record in RECORDS["inventory_lines"]:
        if matches(record, "merchandise:equals:%s" % item) and matches(record, "functional_unit:equals:%s" % site):
            return record
    return None


def merchandise(object_id):
    return find("products", object_id) or find("sub_products", object_id)


def matches(record, query_filter):
    field, _, value = query_filter.split(":", 2)
    field_value = record.get(field)
    if isinstance(field_value, dict):
        field_value = field_value.get("object_id")
    return str(field_value) == value


def same_code(code, payload):
    if code.isdigit() and payload.isdigit():
        return int(code) == int(payload)
    return code.upper() == payload.strip().upper()


def create(collection, record):
    errors = {}
    if not record.get("name"):
        errors["name"] = ["is required"]
    code = record.get("company_product_code")
    if not code:
        errors["company_product_code"] = ["is required"]
    elif any(other.get("company_product_code") == code for other in RECORDS["products"] + RECORDS["sub_products"]):
        errors["company_product_code"] = ["is already taken"]
    if errors:
        raise validation_error(errors)
    record["object_id"] = next_id()
    RECORDS[collection].append(record)
    return record


def update(collection, object_id, values):
    record = existing(collection, object_id)
    record.update(values)
    return record


def store_document(collection, body, transaction_name, lines_name, quantity_name):
    transaction = body[transaction_name]
    errors = {}
    if find("supplier_companies", transaction.get("supplier", {}).get("object_id")) is None:
        errors["supplier"] = ["is not a known supplier"]
    site = transaction.get("delivery_site", {}).get("object_id")
    if find("stores", site) is None:
        errors["delivery_site"] = ["is not a known store"]
    lines = transaction.get(lines_name, [])
    if any(merchandise(line.get("merchandise", {}).get("object_id")) is None for line in lines):
        errors[lines_name] = ["has an unknown merchandise"]
    if errors:
        raise validation_error(errors)
    for line in lines:
        item = line["merchandise"]["object_id"]
        inventory = inventory_line(item, site)
        if inventory is None:
            inventory = {"object_id": next_id(), "merchandise": {"object_id": item}, "functional_unit": {"object_id": site},
                         "stock_on_hand": 0, "price": {"value": 0.0}, "retail_price": {"value": 0.0}}
            RECORDS["inventory_lines"].append(inventory)
        inventory["stock_on_hand"] += line[quantity_name]
    document = {"object_id": next_id(), transaction_name: transaction, "document": body.get("document")}
    RECORDS[collection].append(document)
    return document


def label(collection, object_id, store_id):
    item = existing(collection, object_id)
    inventory = inventory_line(object_id, store_id)
    price = inventory["retail_price"]["value"] if inventory else 0.0
    text = "LABEL %s | %s | %.2f EUR\n" % (item["company_product_code"], item["name"], price)
    return base64.b64encode(text.encode("utf-8")).decode("ascii")


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_GET(self):
        self.answer(None)

    def do_POST(self):
        length = int(self.headers.get("Content-Length", 0))
        self.answer(json.loads(self.rfile.read(length).decode("utf-8")))

    def answer(self, body):
        url = urlparse(self.path)
        query = parse_qs(url.query, keep_blank_values=True)
        parts = url.path.strip("/").split("/")[1:]
        try:
            if parts == ["login.json"]:
                result = self.login(query)
            elif query.get("session_id", [""])[0] not in SESSIONS:
                raise ApiError(403, "ControllerValidationReasonFailed", "The session is missing or expired")
            else:
                result = self.route(parts, query, body)
            status, reply = 200, result if isinstance(result, str) else json.dumps(result)
        except ApiError as error:
            status = error.status
            reply = {"exception": {"message": str(error), "exception_name": error.name,
                                   "traceback": ["stand-in server: %s\n" % self.path]}}
            if error.validation_errors:
                reply["validation_errors_map"] = error.validation_errors
            reply = json.dumps(reply)
        data = reply.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def login(self, query):
        user = {"username": query.get("username", [""])[0], "password": query.get("password", [""])[0]}
        if user not in RECORDS["users"]:
            raise ApiError(403, "AuthenticationError", "Wrong username or password")
        session_id = uuid.uuid4().hex
        SESSIONS.add(session_id)
        return {"session_id": session_id}

    def route(self, parts, query, body):
        if body is None and parts == ["remote_call.json"]:
            collection = REMOTE_CALLS[query["method"][0]]
            return [record for record in RECORDS[collection] if same_code(record["code"], query["payload"][0])]
        if body is None and len(parts) == 3 and parts[2] == "print_label.binie":
            return label(parts[0], parts[1], query["store_id"][0])
        if body is None and len(parts) == 1 and parts[0][:-5] in RECORDS and parts[0][:-5] != "users":
            records = [record for record in RECORDS[parts[0][:-5]]
                       if all(matches(record, query_filter) for query_filter in query.get("filters[]", []))]
            number_records = int(query.get("number_records", ["-1"])[0])
            return records if number_records < 0 else records[:number_records]
        if parts == ["products.json"]:
            return create("products", body["product"])
        if parts == ["sub_products.json"]:
            return create("sub_products", body["sub_product"])
        if len(parts) == 3 and parts[2] == "update.json" and parts[0] in ("products", "inventory_lines"):
            return update(parts[0], parts[1], body[parts[0][:-1]])
        if parts == ["purchases.json"]:
            return store_document("purchases", body, "purchase_transaction", "purchase_lines", "quantity")
        if parts == ["consignments.json"]:
            return store_document("consignments", body, "consignment", "consignment_lines", "consigned_quantity")
        raise ApiError(404, "NotFoundError", "No such resource: %s" % self.path)


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    print("listening on 127.0.0.1:%d" % server.server_address[1], flush=True)
    server.serve_forever()
