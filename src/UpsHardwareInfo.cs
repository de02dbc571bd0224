/*
 * Plain data holders for UPS status and for fan, LED and beep settings; the nullable fields let a
 * reading stay unknown rather than zero or false.
 */
using System.Web.Script.Serialization;

namespace NASBar
{
    // USV-Status
    public class UpsInfo
    {
        public bool Present;
        public bool OnBattery;
        public int? Charge;
        public int? RuntimeSeconds;
        public int? Load;
        public string Model;
        public string Status;
    }

    // Lüfter-, LED- und Signalwerte
    public class HardwareInfo
    {
        public string FanMode;
        public bool FanConfigurable;
        public int? LedBrightness;
        public bool LedConfigurable;
        public bool? BeepOnFan;
        public bool? BeepOnVolume;
    }
}
