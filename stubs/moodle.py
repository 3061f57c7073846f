# Stand-in for Moodle's web-service REST endpoint (/webservice/rest/server.php), for development and tests.
# Standard library only, in memory: the wsfunctions Application.ExternalServices.Moodle calls, plus
# core_grades_update_grades (a teacher sets a grade) and core_enrol_get_users_courses (read enrolments).
# python3 stubs/moodle.py [port]   -> 127.0.0.1:8081 by default; token: env MOODLE_TOKEN, default "devtoken"
import json, os, re, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qsl, urlsplit

TOKEN = os.environ.get("MOODLE_TOKEN", "devtoken")
LOCK = threading.Lock()
users = {}         # id -> user dict
enrolments = {}    # (userid, courseid) -> roleid
grades = {}        # (userid, courseid) -> course total
next_id = [100]


class MoodleError(Exception):
    def __init__(self, errorcode, message, exception="moodle_exception"):
        super().__init__(message)
        self.answer = {"exception": exception, "errorcode": errorcode, "message": message}


def invalid_parameter():
    return MoodleError("invalidparameter", "Invalid parameter value detected", "invalid_parameter_exception")


def parse_params(pairs):
    """users[0][customfields][0][type]=x  ->  {"users": [{"customfields": [{"type": "x"}]}]}"""
    root = {}
    for key, value in pairs:
        parts = re.findall(r"[^\[\]]+", key)
        if not parts:
            continue
        node = root
        for part in parts[:-1]:
            node = node.setdefault(part, {})
        node[parts[-1]] = value
    def listify(node):
        if not isinstance(node, dict):
            return node
        if node and all(k.isdigit() for k in node):
            return [listify(node[k]) for k in sorted(node, key=int)]
        return {k: listify(v) for k, v in node.items()}
    return listify(root)


def get_users_by_field(p):
    field, values = p["field"], [str(v).lower() for v in p.get("values", [])]
    if field not in ("username", "id", "email"):
        raise invalid_parameter()
    return [u for u in users.values() if str(u[field]).lower() in values]


def create_users(p):
    new = p.get("users", [])
    for u in new:
        if any(x["username"] == u["username"].lower() for x in users.values()):
            raise MoodleError("invalidparameter", "Username already exists: " + u["username"], "invalid_parameter_exception")
    created = []
    for u in new:
        uid = next_id[0]
        next_id[0] += 1
        users[uid] = {"id": uid, "username": u["username"].lower(), "firstname": u.get("firstname", ""),
                      "lastname": u.get("lastname", ""), "email": u.get("email", ""), "customfields": []}
        set_customfields(users[uid], u.get("customfields", []))
        created.append({"id": uid, "username": users[uid]["username"]})
    return created


def set_customfields(user, fields):
    for f in fields:
        user["customfields"] = [c for c in user["customfields"] if c["shortname"] != f["type"]]
        user["customfields"].append({"type": "text", "shortname": f["type"], "value": f["value"]})


def update_users(p):
    warnings = []
    for u in p.get("users", []):
        user = users.get(int(u["id"]))
        if user is None:
            warnings.append({"item": "user", "itemid": int(u["id"]), "warningcode": "invaliduserid", "message": "Invalid user ID"})
            continue
        for key in ("firstname", "lastname", "email"):
            if key in u:
                user[key] = u[key]
        set_customfields(user, u.get("customfields", []))
    return {"warnings": warnings}


def enrol(p):
    for e in p.get("enrolments", []):
        if int(e["userid"]) not in users:
            raise MoodleError("invaliduser", "Invalid user")
        enrolments[(int(e["userid"]), int(e["courseid"]))] = int(e["roleid"])
    return None


def unenrol(p):
    for e in p.get("enrolments", []):
        enrolments.pop((int(e["userid"]), int(e["courseid"])), None)
    return None


def update_grades(p):
    for g in p.get("grades", []):
        grade = g.get("grade", "")
        grades[(int(g["studentid"]), int(p["courseid"]))] = float(grade) if grade != "" else None
    return 0


def grade_items(p):
    courseid = int(p["courseid"])
    ids = [int(p["userid"])] if int(p.get("userid", 0)) else sorted(u for (u, c) in enrolments if c == courseid)
    usergrades = []
    for uid in ids:
        raw = grades.get((uid, courseid))
        usergrades.append({"courseid": courseid, "userid": uid, "gradeitems": [
            {"itemtype": "course", "graderaw": raw,
             "gradeformatted": "-" if raw is None else "%.2f" % raw}]})
    return {"usergrades": usergrades, "warnings": []}


def users_courses(p):
    uid = int(p["userid"])
    return [{"id": c, "shortname": str(c)} for (u, c) in sorted(enrolments) if u == uid]


FUNCTIONS = {
    "core_user_get_users_by_field": get_users_by_field,
    "core_user_create_users": create_users,
    "core_user_update_users": update_users,
    "enrol_manual_enrol_users": enrol,
    "enrol_manual_unenrol_users": unenrol,
    "core_grades_update_grades": update_grades,
    "gradereport_user_get_grade_items": grade_items,
    "core_enrol_get_users_courses": users_courses,
}


def call(p):
    if p.get("wstoken") != TOKEN:
        raise MoodleError("invalidtoken", "Invalid token - token not found")
    function = FUNCTIONS.get(p.get("wsfunction"))
    if function is None:
        raise MoodleError("invalidrecord", "Can't find data record in database table external_functions.",
                          "dml_missing_record_exception")
    try:
        with LOCK:
            return function(p)
    except (KeyError, ValueError, TypeError, AttributeError):
        raise invalid_parameter()


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"  # keep-alive, as a real web server answers HttpClient's pooled connections

    def answer(self, body):
        url = urlsplit(self.path)
        if url.path != "/webservice/rest/server.php":
            self.send_error(404)
            return
        try:
            result = call(parse_params(parse_qsl(url.query, keep_blank_values=True) + parse_qsl(body, keep_blank_values=True)))
        except MoodleError as error:
            result = error.answer
        except (AttributeError, TypeError):  # malformed array parameters, e.g. both a=1 and a[0]=2
            result = invalid_parameter().answer
        data = json.dumps(result).encode()
        self.send_response(200)  # Moodle answers its exceptions with 200 too
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        self.answer("")

    def do_POST(self):
        self.answer(self.rfile.read(int(self.headers.get("Content-Length", 0))).decode())

    def log_message(self, *args):
        pass  # quiet: a test that never reads stderr must not block


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 8081), Handler)
    print("Moodle stand-in on http://127.0.0.1:%d (token %s)" % (server.server_address[1], TOKEN), flush=True)
    server.serve_forever()
