// Part of the API stand-in (see ApiServer.cs): stands in for the AI repair server that the
// program's chat (AiChatHttpClient, AiRepairWindow) talks to under /ai_repair/v1/, whose origins
// in the code are placeholders. That server directs this PC's repair tools and is not rebuilt;
// this is a plain assistant with in-memory sessions. A session starts only for an account and
// password of data.json. It greets; the first message of a session gets a request for one
// diagnosis tool of risk 0 that the mode allows, the tool's step result a reply that names the
// tool and its exit code, and any later message a short reply. Poll and resume take the session
// token from the X-AI-Session-Token header, the other calls from the JSON body.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text.Json.Nodes;

namespace ApiServer
{
    internal sealed partial class ApiStore
    {
        private sealed class AiSession
        {
            public string Code, Token;
            public int Mode, Seq;
            public long Step;
            public bool Ended, Said;
            public readonly List<JsonObject> Events = new List<JsonObject>();
            // Tool requests whose result came back; a poll no longer hands them out, so a resumed
            // chat does not run them again.
            public readonly HashSet<long> Answered = new HashSet<long>();
        }

        private readonly Dictionary<string, AiSession> _aiSessions = new Dictionary<string, AiSession>();
        private readonly List<JsonObject> _aiFeedback = new List<JsonObject>();

        // A diagnosis of risk 0 on each mode's list of the program: connection (2), PC (3).
        private static string DiagnosisTool(int mode) { return mode == 2 ? "net_status" : "pc_health"; }

        public Reply HandleAi(string resource, NameValueCollection query, string headerToken, JsonObject body)
        {
            lock (_gate)
            {
                if (resource == "ai_repair/v1/terms")
                    return new Reply { Body = new JsonObject { ["terms_version"] = "2026-01", ["terms"] = "**AI repair terms**\n\nThe AI reads masked diagnostic data of this PC and runs the repair tools you allow. You can withdraw your consent at any time." } };
                if (resource == "ai_repair/v1/session/start") return StartAi(body);

                bool inHeader = resource == "ai_repair/v1/session/poll" || resource == "ai_repair/v1/session/resume";
                string code = inHeader ? query["session_code"] ?? "" : Text(body, "session_code");
                string token = inHeader ? headerToken ?? "" : Text(body, "session_token");
                AiSession s;
                if (!_aiSessions.TryGetValue(code, out s) || s.Token != token) return AiError(404, "The session is not known.");
                switch (resource)
                {
                    case "ai_repair/v1/session/stop":
                    case "ai_repair/v1/consent/withdraw":
                        s.Ended = true;
                        return new Reply { Body = new JsonObject { ["ok"] = true } };
                    case "ai_repair/v1/session/feedback":
                        _aiFeedback.Add(new JsonObject { ["session_code"] = s.Code, ["result"] = Text(body, "result"), ["comment"] = Text(body, "comment") });
                        return new Reply { Body = new JsonObject { ["ok"] = true } };
                    case "ai_repair/v1/session/resume":
                        if (s.Ended) return AiError(404, "The session has ended.");
                        return new Reply { Body = new JsonObject { ["session_code"] = s.Code, ["mode"] = s.Mode, ["step_id"] = s.Step } };
                }
                if (s.Ended) return AiError(410, "The session has ended.");
                switch (resource)
                {
                    case "ai_repair/v1/session/poll": return Poll(s, query["after_seq"]);
                    case "ai_repair/v1/session/say": return Say(s, Text(body, "text"));
                    case "ai_repair/v1/session/step": return StepResult(s, body);
                }
                return AiError(404, "unknown resource");
            }
        }

        private static string Text(JsonObject o, string name)
        {
            string v;
            return o[name] is JsonValue value && value.TryGetValue(out v) ? v : "";
        }

        private static Reply AiError(int status, string message)
        {
            return new Reply { Status = status, Body = new JsonObject { ["message"] = message } };
        }

        private static JsonObject AddEvent(AiSession s, string kind, string text)
        {
            var ev = new JsonObject { ["seq"] = ++s.Seq, ["kind"] = kind, ["text"] = text };
            s.Events.Add(ev);
            return ev;
        }

        private Reply StartAi(JsonObject body)
        {
            string email = Text(body, "vuser").Trim();
            var account = Accounts.FirstOrDefault(a => string.Equals(a["email"].GetValue<string>(), email, StringComparison.OrdinalIgnoreCase));
            if (account == null || account["password"].GetValue<string>() != Text(body, "password"))
                return AiError(401, "The account or password is wrong.");
            int mode;
            var s = new AiSession
            {
                Code = "AI-" + NewToken().Substring(0, 8).ToUpperInvariant(),
                Token = NewToken(),
                Mode = body["mode"] is JsonValue m && m.TryGetValue(out mode) ? mode : 2
            };
            _aiSessions[s.Code] = s;
            AddEvent(s, "message", "Hello! Please tell me what is wrong, and I will look into it step by step.");
            return new Reply { Body = new JsonObject { ["session_code"] = s.Code, ["session_token"] = s.Token, ["step_id"] = s.Step } };
        }

        private Reply Poll(AiSession s, string afterSeq)
        {
            int after;
            int.TryParse(afterSeq, out after);
            var events = s.Events.Where(e => e["seq"].GetValue<int>() > after
                && !(Text(e, "kind") == "tool" && s.Answered.Contains(e["step_id"].GetValue<long>())));
            return new Reply { Body = new JsonObject { ["status"] = "idle", ["events"] = new JsonArray(events.Select(e => e.DeepClone()).ToArray()) } };
        }

        private Reply Say(AiSession s, string text)
        {
            if (text.Trim().Length == 0) return AiError(400, "The message is empty.");
            if (s.Said)
            {
                AddEvent(s, "message", "Thank you, noted. Is there anything else that does not work?");
            }
            else
            {
                s.Said = true;
                AddEvent(s, "message", "Let me look at this PC first.");
                var ask = AddEvent(s, "tool", "A diagnosis that changes nothing.");
                ask["tool"] = DiagnosisTool(s.Mode);
                ask["risk"] = 0;
                ask["args"] = new JsonObject();
                ask["step_id"] = ++s.Step;
            }
            return new Reply { Body = new JsonObject { ["step_id"] = s.Step } };
        }

        private Reply StepResult(AiSession s, JsonObject body)
        {
            long step;
            if (!(body["step_id"] is JsonValue v && v.TryGetValue(out step))) step = -1;
            var ask = s.Events.FirstOrDefault(e => Text(e, "kind") == "tool" && e["step_id"].GetValue<long>() == step);
            if (ask == null || !s.Answered.Add(step)) return AiError(409, "No tool result is awaited for this step.");
            int exit;
            if (!(body["exit_code"] is JsonValue x && x.TryGetValue(out exit))) exit = -1;
            AddEvent(s, "message", "The " + Text(ask, "tool") + " check ended with exit code " + exit + ". Tell me more if the problem goes on.");
            return new Reply { Body = new JsonObject { ["step_id"] = s.Step } };
        }
    }
}
