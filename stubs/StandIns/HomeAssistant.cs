// Stand-in for Home Assistant's REST API, as NASBar's HAClient uses it: GET /api/states (every entity with
// entity_id, state, attributes, last_changed) and POST /api/services/{domain}/{service} with {"entity_id": …}
// (turn_on, turn_off, toggle, lock/unlock, open_cover/close_cover, and the vacuum's start, pause, return_to_base),
// which change the entity's state and answer with the changed states. Every call needs "Authorization: Bearer TOKEN"
// (otherwise 401); an unknown service is 400.
// Args: TOKEN [entity=ID:STATE[:FRIENDLY NAME]] (repeatable; without it: switches, a light, a lock, a cover, a
// vacuum and a router's WAN sensors), and always sensors with this machine's CPU use and free memory (/proc).
using System.Text.Json;
using System.Text.Json.Nodes;

public static class HomeAssistant
{
    class Entity
    {
        public string State;
        public Dictionary<string, object> Attr;
        public DateTime Changed = DateTime.UtcNow;
    }

    public static async Task Run(int port, string[] args)
    {
        string token = args[0];
        var ents = new Dictionary<string, Entity>
        {
            ["switch.garden_pump"] = new() { State = "off", Attr = new() { ["friendly_name"] = "Garden pump" } },
            ["light.living_room"] = new() { State = "on", Attr = new() { ["friendly_name"] = "Living room", ["brightness"] = 180 } },
            ["input_boolean.vacation"] = new() { State = "off", Attr = new() { ["friendly_name"] = "Vacation mode" } },
            ["lock.front_door"] = new() { State = "locked", Attr = new() { ["friendly_name"] = "Front door" } },
            ["cover.garage"] = new() { State = "closed", Attr = new() { ["friendly_name"] = "Garage door" } },
            ["vacuum.robot"] = new() { State = "docked", Attr = new() { ["friendly_name"] = "Robot vacuum" } },
            ["binary_sensor.router_wan_connected"] = new() { State = "on", Attr = new() { ["friendly_name"] = "Router WAN", ["device_class"] = "connectivity" } },
            ["sensor.router_external_ip"] = new() { State = "203.0.113.7", Attr = new() { ["friendly_name"] = "Router external IP" } },
        };
        var given = args.Where(a => a.StartsWith("entity=")).Select(a => a[7..].Split(':', 3)).ToList();
        if (given.Count > 0) ents = given.ToDictionary(f => f[0], f => new Entity { State = f[1], Attr = new() { ["friendly_name"] = f.Length > 2 ? f[2] : f[0] } });
        var app = HostReadings.App(port);

        // Live readings of this machine, refreshed on every read.
        void Readings()
        {
            HostReadings.Memory(out long total, out long avail);
            ents["sensor.processor_use"] = new() { State = HostReadings.CpuPercent().ToString(System.Globalization.CultureInfo.InvariantCulture),
                Attr = new() { ["friendly_name"] = "Processor use", ["unit_of_measurement"] = "%" } };
            ents["sensor.memory_free"] = new() { State = (avail / 1024).ToString(), Attr = new() { ["friendly_name"] = "Memory free", ["unit_of_measurement"] = "MiB" } };
        }
        object Json(string id, Entity e) => new { entity_id = id, state = e.State, attributes = e.Attr,
            last_changed = e.Changed.ToString("o"), last_updated = e.Changed.ToString("o") };
        bool Authorized(HttpContext c) => c.Request.Headers.Authorization.ToString() == "Bearer " + token;

        app.MapGet("/api/states", (HttpContext c) =>
        {
            if (!Authorized(c)) return Results.Text("401: Unauthorized", statusCode: 401);
            lock (ents) { Readings(); return Results.Json(ents.Select(kv => Json(kv.Key, kv.Value)).ToList()); }
        });

        app.MapPost("/api/services/{domain}/{service}", async (HttpContext c, string domain, string service) =>
        {
            if (!Authorized(c)) return Results.Text("401: Unauthorized", statusCode: 401);
            JsonNode body;
            try { body = JsonNode.Parse(await new StreamReader(c.Request.Body).ReadToEndAsync()); } catch { return Results.BadRequest(); }
            var idNode = body?["entity_id"];
            var ids = idNode is JsonArray a ? a.Select(x => x.ToString()).ToList() : idNode == null ? new List<string>() : new List<string> { idNode.ToString() };
            var changed = new List<object>();
            lock (ents)
            {
                foreach (var id in ids)
                {
                    if (!ents.TryGetValue(id, out var e)) continue;
                    string dom = id.Split('.')[0];
                    if (domain != dom && domain != "homeassistant") continue;
                    string next = Next(dom, service, e.State);
                    if (next == null) return Results.Text("Service " + domain + "." + service + " not found.", statusCode: 400);
                    if (next != e.State) { e.State = next; e.Changed = DateTime.UtcNow; }
                    changed.Add(Json(id, e));
                }
            }
            return Results.Json(changed);
        });
        await app.RunAsync();
    }

    // The state a service leaves an entity in; null when the domain has no such service.
    static string Next(string domain, string service, string state)
    {
        switch (domain)
        {
            case "switch": case "light": case "input_boolean": case "fan": case "automation":
                return service == "turn_on" ? "on" : service == "turn_off" ? "off" : service == "toggle" ? (state == "on" ? "off" : "on") : null;
            case "lock": return service == "lock" ? "locked" : service == "unlock" ? "unlocked" : null;
            case "cover":
                return service == "open_cover" ? "open" : service == "close_cover" ? "closed" : service == "toggle" ? (state == "open" ? "closed" : "open") : null;
            case "vacuum":
                return service == "start" ? "cleaning" : service == "pause" ? "paused" : service == "return_to_base" ? "docked" : null;
        }
        return null;
    }
}
