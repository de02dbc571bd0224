/*
 * Wraps DSM Web-API calls and uses them to read and change NAS hardware settings. Call looks up
 * each API's path and version range through Entry, signs in when no session id is held, and sends
 * the form through Post. It returns the "data" object or throws DsmError, and an expired-session
 * code clears sid and retries the call once. The hostname, UPS and hardware readers and the fan,
 * LED and beep setters all go through Call, so they share its baseUrl and sid. Hardware treats
 * each of its three queries as optional, so a failure in one leaves only that part unset.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace NASBar
{
    public partial class DsmClient
    {
        /// <summary>
        /// Calls a DSM Web-API method. The API's path and version range come from
        /// <see cref="Entry"/>; when the session has expired (106, 107, 119) the call
        /// signs in again and is retried once.
        /// </summary>
        public async Task<Dictionary<string, object>> Call(string api, string method, int version = 1, Dictionary<string, string> prms = null, bool auth = true, bool retry = true)
        {
            if (string.IsNullOrEmpty(baseUrl))
                throw new DsmError(-1, Loc.L("Naslov NAS ni nastavljen"), false);

            var entry = await Entry(api);
            // Signing in here, before the form is built, lets the _sid field below be filled with
            // the new session id.
            if (auth && sid == null)
                await Login(null);

            // The caller's dictionary is copied, so adding api, method, version and _sid never
            // changes it, and the retry below can pass the same prms again.
            var form = prms == null ? new Dictionary<string, string>() : new Dictionary<string, string>(prms);
            form["api"] = api;
            form["method"] = method;
            // Version 0 means the entry's minimum; any other value is clamped to 1..MaxVersion.
            // For example, 5 with MaxVersion 3 sends "3", and -2 sends "1".
            form["version"] = (version == 0 ? entry.MinVersion : Math.Max(1, Math.Min(version, entry.MaxVersion))).ToString();
            if (auth && sid != null)
                form["_sid"] = sid;

            var resp = await Post(baseUrl + "/webapi/" + entry.Path, form);
            if (Json.GetBool(resp, "success"))
                return Json.GetObj(resp, "data") ?? new Dictionary<string, object>();

            // -3 is passed as the fallback for when no error code can be read from the answer.
            int code = (int)Json.GetNum(Json.GetObj(resp, "error"), "code", -3d);
            if (auth && retry && (code == 106 || code == 107 || code == 119))
            {
                // Clearing sid makes the recursive call sign in again. Passing retry as false
                // stops a second expiry from looping, so that one is thrown instead.
                sid = null;
                return await Call(api, method, version, prms, auth, false);
            }

            bool isAuth = api == "SYNO.API.Auth";
            // The last argument is true only for the SYNO.API.Auth API with codes 400 to 410.
            throw new DsmError(code, Describe(code, api), isAuth && code >= 400 && code <= 410);
        }

        /// <summary>Posts a form to DSM and parses the JSON answer. A failed request is
        /// tried once more unless a certificate mismatch was recorded.</summary>
        private async Task<Dictionary<string, object>> Post(string url, Dictionary<string, string> p)
        {
            HttpResponseMessage resp;
            // The first HttpRequestException is retried only when no certificate mismatch is
            // recorded; the second attempt always rethrows. A new request is built on each attempt
            // because an HttpRequestMessage cannot be sent twice.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    var req = MakeRequest(HttpMethod.Post, url);
                    req.Content = new StringContent(Form(p), Encoding.UTF8, "application/x-www-form-urlencoded");
                    resp = await http.SendAsync(req);
                    break;
                }
                catch (HttpRequestException)
                {
                    if (attempt == 0 && CertPins.MismatchKey == null)
                        continue;
                    throw;
                }
            }

            // The body is read before the status check, so it is consumed even on a non-OK answer.
            string text = await Json.ReadText(resp);
            if (resp.StatusCode != HttpStatusCode.OK)
                throw new DsmError((int)resp.StatusCode, Loc.L("DSM je vrnil HTTP ") + (int)resp.StatusCode, false);

            // A body that does not parse to a JSON object becomes error -2.
            var obj = Json.Obj(Json.Parse(text));
            if (obj == null)
                throw new DsmError(-2, Loc.L("Neveljaven odgovor (so vrata pravilna?)"), false);
            return obj;
        }

        public async Task<string> Hostname()
        {
            var info = await Call("SYNO.Core.System", "info", version: 1);
            return Json.GetStr(info, "hostname");
        }

        public async Task<UpsInfo> Ups()
        {
            var data = await Call("SYNO.Core.ExternalDevice.UPS", "get", 1);
            var ups = new UpsInfo();
            // The UPS counts as present if either enable flag is true, or if a status or charge
            // value is returned at all.
            ups.Present = Json.GetBool(data, "ups_enable") || Json.GetBool(data, "enable") || Json.GetStr(data, "ups_status") != null || Json.Get(data, "ups_charge") != null;

            // The status is upper-cased and defaults to empty, so the checks below ignore case and
            // never see null. For example, "ob discharging" gives OnBattery true.
            string status = (Json.GetStr(data, "ups_status") ?? Json.GetStr(data, "status") ?? string.Empty).ToUpperInvariant();
            ups.Status = status;
            ups.OnBattery = status.Contains("OB") || status.Contains("BATT");

            // The ups_ key is preferred over the battery_ key. The int cast truncates, so 87.9
            // becomes 87.
            double? charge = Json.Num(Json.Get(data, "ups_charge") ?? Json.Get(data, "battery_charge"));
            if (charge.HasValue)
                ups.Charge = (int)charge.Value;

            double? runtime = Json.Num(Json.Get(data, "ups_runtime") ?? Json.Get(data, "battery_runtime"));
            if (runtime.HasValue)
                ups.RuntimeSeconds = (int)runtime.Value;

            double? load = Json.Num(Json.Get(data, "ups_load") ?? Json.Get(data, "load"));
            if (load.HasValue)
                ups.Load = (int)load.Value;

            ups.Model = Json.GetStr(data, "ups_model") ?? Json.GetStr(data, "model");
            // A reported charge or model also marks the UPS present, even when no flag did.
            if (!ups.Present && (ups.Charge.HasValue || ups.Model != null))
                ups.Present = true;
            return ups;
        }

        /// <summary>Reads fan mode, LED brightness and beep settings; any part the NAS
        /// doesn't support is simply left empty.</summary>
        public async Task<HardwareInfo> Hardware()
        {
            var hw = new HardwareInfo();

            try
            {
                // Each query is wrapped in its own empty catch, so an error from one API still
                // lets the later ones be read.
                var fan = await Call("SYNO.Core.Hardware.FanSpeed", "get", 1);
                string speed = Json.GetStr(fan, "fan_speed") ?? Json.GetStr(fan, "dual_fan_speed");
                if (speed != null)
                {
                    hw.FanMode = NormalizeFan(speed);
                    hw.FanConfigurable = true;
                }
            }
            catch { }

            try
            {
                var led = await Call("SYNO.Core.Hardware.Led.Brightness", "get", 1);
                double? brightness = Json.Num(Json.Get(led, "led_brightness") ?? Json.Get(led, "brightness"));
                if (brightness.HasValue)
                {
                    hw.LedBrightness = (int)brightness.Value;
                    hw.LedConfigurable = true;
                }
            }
            catch { }

            try
            {
                var beep = await Call("SYNO.Core.Hardware.BeepControl", "get", 1);
                // The beep fields are set only when their keys are present, so a missing key
                // leaves the default value.
                if (Json.Get(beep, "fan_fail") != null)
                    hw.BeepOnFan = Json.GetBool(beep, "fan_fail");
                if (Json.Get(beep, "volume_degrade") != null)
                    hw.BeepOnVolume = Json.GetBool(beep, "volume_degrade");
            }
            catch { }

            return hw;
        }

        // DSM-jeva vrednost ventilatorja v segment okna: full, cool ali quiet.
        static string NormalizeFan(string dsmValue)
        {
            string v = (dsmValue ?? "").ToLowerInvariant();
            // Only the prefix is checked: "fullspeed" gives "full", "coolmode" gives "cool", and
            // anything else, including null or empty, gives "quiet".
            return v.StartsWith("full") ? "full" : v.StartsWith("cool") ? "cool" : "quiet";
        }

        public async Task SetFan(string mode)
        {
            // This maps the window segment back to DSM values, and any unknown mode becomes
            // quietmode. The value is sent wrapped in quotes as a JSON string.
            string value = mode == "full" ? "fullspeed" : mode == "cool" ? "coolmode" : "quietmode";
            await Call("SYNO.Core.Hardware.FanSpeed", "set", 1, new Dictionary<string, string>
            {
                { "fan_speed", "\"" + value + "\"" }
            });
        }

        public async Task SetLed(int brightness)
        {
            // Brightness is clamped to 0..3 before it is sent, so 5 sends "3" and -1 sends "0".
            await Call("SYNO.Core.Hardware.Led.Brightness", "set", 1, new Dictionary<string, string>
            {
                { "led_brightness", Math.Max(0, Math.Min(3, brightness)).ToString() }
            });
        }

        public async Task SetBeep(bool fan, bool volume)
        {
            // The volume flag drives both volume_degrade and volume_crash, while reading back only
            // checks volume_degrade.
            await Call("SYNO.Core.Hardware.BeepControl", "set", 1, new Dictionary<string, string>
            {
                { "fan_fail", fan ? "true" : "false" },
                { "volume_degrade", volume ? "true" : "false" },
                { "volume_crash", volume ? "true" : "false" }
            });
        }

        public async Task MuteBeep()
        {
            // Only the mute field is sent; the other beep settings are not part of this request.
            await Call("SYNO.Core.Hardware.BeepControl", "set", 1, new Dictionary<string, string>
            {
                { "mute", "true" }
            });
        }
    }
}
