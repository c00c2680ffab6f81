// Stand-in for the CPU tuning library (Intel.Overclocking.SDK.Base / .Tuning), which no registry
// serves. Its controls live in controls.csv in the current folder, a control a line:
// Id,DefaultValue,ActiveValue,Enabled,RequiresReboot (invariant culture).
using Intel.Overclocking.SDK.Base;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Intel.Overclocking.SDK.Base
{
    public class ClientTuningControl
    {
        public uint Id { get; set; }
        public decimal DefaultValue { get; set; }
        public decimal ActiveValue { get; set; }
        public bool Enabled { get; set; }
        public bool RequiresReboot { get; set; }
    }
}

namespace Intel.Overclocking.SDK.Tuning
{
    public interface ITuningLibrary
    {
        void Initialize();
        List<ClientTuningControl> GetAvailableControls();
        ClientTuningControl GetControl(uint controlId);
        bool Tune(uint id, decimal value, out bool rebootRequired);
    }

    public class TuningLibrary : ITuningLibrary
    {
        private const string ControlsFile = "controls.csv";

        private List<ClientTuningControl> controls = new List<ClientTuningControl>();

        public static ITuningLibrary Instance { get; } = new TuningLibrary();

        public void Initialize()
        {
            controls = File.ReadAllLines(ControlsFile)
                .Where(line => line.Trim().Length > 0)
                .Select(line => line.Split(','))
                .Select(f => new ClientTuningControl
                {
                    Id = uint.Parse(f[0], CultureInfo.InvariantCulture),
                    DefaultValue = decimal.Parse(f[1], CultureInfo.InvariantCulture),
                    ActiveValue = decimal.Parse(f[2], CultureInfo.InvariantCulture),
                    Enabled = bool.Parse(f[3]),
                    RequiresReboot = bool.Parse(f[4])
                })
                .ToList();
        }

        public List<ClientTuningControl> GetAvailableControls()
        {
            return new List<ClientTuningControl>(controls);
        }

        public ClientTuningControl GetControl(uint controlId)
        {
            return controls.Find(x => x.Id == controlId);
        }

        public bool Tune(uint id, decimal value, out bool rebootRequired)
        {
            ClientTuningControl control = GetControl(id);
            rebootRequired = false;
            if (control == null)
            {
                return false;
            }
            control.ActiveValue = value;
            rebootRequired = control.RequiresReboot;
            File.WriteAllLines(ControlsFile, controls.Select(x => string.Join(",",
                x.Id.ToString(CultureInfo.InvariantCulture),
                x.DefaultValue.ToString(CultureInfo.InvariantCulture),
                x.ActiveValue.ToString(CultureInfo.InvariantCulture),
                x.Enabled ? "true" : "false",
                x.RequiresReboot ? "true" : "false")));
            return true;
        }
    }
}
