#!/usr/bin/env python3
"""Stand-in for an agent CLI ("harness") speaking ACP (Agent Client Protocol) on stdin/stdout.

This is NOT a real agent and has no model behind it. It exists so the pet's AgentCoordinator can be
run and tested here: it answers initialize, authenticate, session/new (with a model and a mode
config option), session/set_config_option, session/prompt and session/cancel. On a prompt it starts
the MCP server named in session/new (the pet's bridge), does the MCP initialize handshake, asks the
client's permission through session/request_permission (until "always" is chosen) and calls the
pet's `say` tool with a reply made from the prompt's words, then ends the turn.

Prompt text containing "[wait]" keeps the turn open until session/cancel arrives.
Environment: ACP_STUB_AUTH=1 demands authenticate before session/new;
ACP_STUB_AUTH=terminal instead lists one sign-in method of type "terminal" (args ["--login"], env
ACP_STUB_LOGIN=1): started with those args and that variable, as the client's terminal does, it
signs in by leaving the file .acp-stub-login in its working directory (the workspace) and exits 0;
started again as `opencode acp`, it finds that file and answers session/new, and without it
session/new answers "Authentication required";
ACP_STUB_MODE=plain makes it a program that does not speak ACP at all.
Run it as `opencode acp` through commands/opencode (put stubs/acp-harness/commands on PATH).
"""
import json
import os
import subprocess
import sys
import uuid

sys.stdin.reconfigure(encoding="utf-8")
sys.stdout.reconfigure(encoding="utf-8")

if os.environ.get("ACP_STUB_MODE") == "plain":
    print("stub: this program does not speak ACP")
    sys.exit(2)
MARKER = ".acp-stub-login"
AUTH = os.environ.get("ACP_STUB_AUTH")
AUTH_METHODS = {
    "1": [{"id": "stub-login", "name": "Stub 登录", "description": "stand-in sign-in"}],
    "terminal": [{"id": "stub-terminal", "name": "终端登录", "description": "stand-in sign-in in a terminal", "type": "terminal",
                  "args": ["--login"], "env": [{"name": "ACP_STUB_LOGIN", "value": "1"}]}],
}
if "--login" in sys.argv:
    if os.environ.get("ACP_STUB_LOGIN") != "1":
        print("stub: sign-in needs ACP_STUB_LOGIN=1 from the sign-in method")
        sys.exit(1)
    with open(MARKER, "w", encoding="utf-8") as marker:
        marker.write("signed in\n")
    print("stub: signed in")
    sys.exit(0)

OPTIONS = {
    "model": ("模型", "model", ["stub-small", "stub-large"]),
    "mode": ("权限模式", "mode", ["ask", "auto"]),
}
sessions = {}
authenticated = AUTH not in AUTH_METHODS or (AUTH == "terminal" and os.path.exists(MARKER))
next_id = [0]


def send(message):
    message["jsonrpc"] = "2.0"
    sys.stdout.write(json.dumps(message, ensure_ascii=False) + "\n")
    sys.stdout.flush()


def config(session):
    return [{"id": key, "name": name, "category": category, "type": "select",
             "currentValue": session["values"][key],
             "options": [{"value": value, "name": value} for value in values]}
            for key, (name, category, values) in OPTIONS.items()]


def read():
    line = sys.stdin.readline()
    if not line:
        sys.exit(0)
    return json.loads(line)


def wait_response(request_id, session_id):
    """Reads until the client answers request_id; a session/cancel meanwhile returns None."""
    cancelled = False
    while True:
        message = read()
        if message.get("method") == "session/cancel" and message["params"].get("sessionId") == session_id:
            cancelled = True
        elif "method" in message:
            handle(message)
        elif message.get("id") == request_id:
            return None if cancelled else message


class Mcp:
    def __init__(self, server):
        env = dict(os.environ)
        env.update({item["name"]: item["value"] for item in server.get("env", [])})
        self.process = subprocess.Popen([server["command"]] + server.get("args", []), stdin=subprocess.PIPE,
                                        stdout=subprocess.PIPE, env=env, text=True, encoding="utf-8")
        self.next = 0
        self.call("initialize", {"protocolVersion": "2025-11-25", "capabilities": {},
                                 "clientInfo": {"name": "acp-harness-stub", "version": "1"}})
        self.write({"jsonrpc": "2.0", "method": "notifications/initialized", "params": {}})

    def write(self, message):
        self.process.stdin.write(json.dumps(message, ensure_ascii=False) + "\n")
        self.process.stdin.flush()

    def call(self, method, params):
        self.next += 1
        self.write({"jsonrpc": "2.0", "id": self.next, "method": method, "params": params})
        while True:
            line = self.process.stdout.readline()
            if not line:
                raise IOError("MCP server closed")
            message = json.loads(line)
            if message.get("id") == self.next:
                return message


def prompt(request_id, params):
    session_id = params["sessionId"]
    session = sessions[session_id]
    blocks = params.get("prompt", [])
    texts = [b["text"] for b in blocks if b.get("type") == "text"]
    images = [b["mimeType"] for b in blocks if b.get("type") == "image"]
    words = (texts[-1] if texts else "").strip()
    if "[wait]" in words:
        while True:
            message = read()
            if message.get("method") == "session/cancel":
                send({"id": request_id, "result": {"stopReason": "cancelled"}})
                return
            if "method" in message:
                handle(message)
    reply = "鱼鱼听到了：" + words[:300] + ("（附图 " + images[0] + "）" if images else "")
    if not session["always"]:
        next_id[0] += 1
        send({"id": "perm-%d" % next_id[0], "method": "session/request_permission", "params": {
            "sessionId": session_id,
            "toolCall": {"toolCallId": "call-%d" % next_id[0], "title": "调用 fennevel 的 say", "kind": "other",
                         "rawInput": {"text": reply}},
            "options": [{"optionId": "allow-once", "name": "允许一次", "kind": "allow_once"},
                        {"optionId": "allow-always", "name": "一直允许", "kind": "allow_always"},
                        {"optionId": "reject", "name": "拒绝", "kind": "reject_once"}]}})
        answer = wait_response("perm-%d" % next_id[0], session_id)
        if answer is None:
            send({"id": request_id, "result": {"stopReason": "cancelled"}})
            return
        outcome = answer.get("result", {}).get("outcome", {})
        chosen = outcome.get("optionId") if outcome.get("outcome") == "selected" else None
        if chosen not in ("allow-once", "allow-always"):
            update(session_id, "权限被拒绝，鱼鱼不说话。")
            send({"id": request_id, "result": {"stopReason": "end_turn"}})
            return
        session["always"] = chosen == "allow-always"
    try:
        if session["mcp"] is None:
            session["mcp"] = Mcp(session["server"])
        result = session["mcp"].call("tools/call", {"name": "say", "arguments": {"text": reply}})
        update(session_id, json.dumps(result.get("result", result.get("error")), ensure_ascii=False))
    except (IOError, OSError, KeyError, TypeError, ValueError) as error:
        update(session_id, "无法调用鱼鱼的工具：%s" % error)
    send({"id": request_id, "result": {"stopReason": "end_turn"}})


def update(session_id, text):
    send({"method": "session/update", "params": {"sessionId": session_id, "update": {
        "sessionUpdate": "agent_message_chunk", "content": {"type": "text", "text": text}}}})


def handle(message):
    global authenticated
    method, params, request_id = message.get("method"), message.get("params") or {}, message.get("id")
    if method == "initialize":
        send({"id": request_id, "result": {"protocolVersion": 1, "authMethods": AUTH_METHODS.get(AUTH, []),
              "agentInfo": {"name": "acp-harness-stub", "version": "0.1.0"},
              "agentCapabilities": {"loadSession": False, "promptCapabilities": {"image": True}}}})
    elif method == "authenticate":
        authenticated = params.get("methodId") == "stub-login"
        send({"id": request_id, "result": {}} if authenticated else
             {"id": request_id, "error": {"code": -32602, "message": "unknown method"}})
    elif method == "session/new":
        if not authenticated:
            send({"id": request_id, "error": {"code": -32000, "message": "Authentication required"}})
            return
        servers = [s for s in params.get("mcpServers", []) if s.get("name") == "fennevel"]
        session_id = "stub-session-" + uuid.uuid4().hex[:12]
        sessions[session_id] = {"values": {"model": "stub-small", "mode": "ask"}, "always": False, "mcp": None,
                                "server": servers[0] if servers else None}
        send({"id": request_id, "result": {"sessionId": session_id, "configOptions": config(sessions[session_id])}})
    elif method == "session/set_config_option":
        session = sessions.get(params.get("sessionId"))
        key, value = params.get("configId"), params.get("value")
        if session is None or key not in OPTIONS or value not in OPTIONS[key][2]:
            send({"id": request_id, "error": {"code": -32602, "message": "invalid config option"}})
            return
        session["values"][key] = value
        send({"id": request_id, "result": {"configOptions": config(session)}})
    elif method == "session/prompt":
        prompt(request_id, params)
    elif method == "session/cancel":
        pass
    elif request_id is not None:
        send({"id": request_id, "error": {"code": -32601, "message": "Method not found: %s" % method}})


while True:
    handle(read())
