using System;
using System.Collections.Generic;
using System.Linq;

namespace NASBar {
    // Home Assistant traffic sources. HA's own router and speedtest integrations poll
    // from HA's host - not from us - so the respective data lives entirely in HA:
    // our tile rides those entities.
    public static class HaRouter {
        static readonly string[] Hints = { "fritz", "router", "wan", "external_ip", "internet",
            "gateway", "unifi", "mikrotik", "openwrt", "tplink", "tp_link", "deco", "speedtest",
            "zenwifi", "asuswrt", "netgear", "orbi", "eero" };

        // Up to six WAN-ish entities for the suggested list.
        public static List<HAEntity> Suggest(List<HAEntity> all) {
            return all.Where(e => (e.Domain == "sensor" || e.Domain == "binary_sensor") &&
                Hints.Any(h => e.Id.ToLowerInvariant().Contains(h)))
                .OrderBy(e => e.Domain == "binary_sensor" ? 0 : 1).Take(6).ToList();
        }

        public static RouterSnapshot Snapshot(List<HAEntity> all, List<string> chosen) {
            var picks = chosen != null && chosen.Count > 0
                ? chosen.Select(id => all.FirstOrDefault(e => e.Id == id)).Where(e => e != null).ToList()
                : Suggest(all);
            if (picks.Count == 0)
                throw new Exception(Loc.L("V Home Assistantu ni najdenih senzorjev usmerjevalnika – izberi jih v Nastavitve → Usmerjevalnik."));
            var snap = new RouterSnapshot { Kind = "ha", Title = Loc.L("Usmerjevalnik") };
            foreach (var e in picks) {
                var id = e.Id.ToLowerInvariant();
                if (e.Domain == "binary_sensor") {
                    if (id.Contains("wan") || id.Contains("internet") || id.Contains("connect"))
                        snap.WanUp = e.State == "on";
                }
                if (id.Contains("external_ip") && e.State != "unknown" && e.State != "unavailable")
                    snap.ExternalIP = e.State;
                snap.Rows.Add(Tuple.Create(e.Name ?? e.Id, e.DisplayState));
            }
            return snap;
        }
    }
}
