/*
 * Waits for a Windows service named XTU3SERVICE to be running, then loads the enabled tuning
 * controls through TuningInfo into a shared static list. It then reads a byte array from a WMI
 * method and applies values decoded from it to controls found in that list, in most cases only
 * when they differ from the active value. Main must call GetCPUMemoryOC_status before
 * Compare_BIOS_XTU, because only the former fills TuningControls, which Compare_BIOS_XTU and
 * Set_TuningID search. Both passes write the same fixed entry to the event log when control 29 is
 * above its default or control 64 is not zero.
 */
using Intel.Overclocking.SDK.Base;
using Intel.Overclocking.SDK.Tuning;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using System.Management;


namespace CMStatus
{
    class Program
    {
        /// <summary>
        /// Every WriteEntry call in Program goes through this instance, so Main must set its Source
        /// and Log before either status method runs.
        /// </summary>
        private static EventLog outlog = new EventLog();
        private static TuningInfo tuningInfo;
        /// <summary>
        /// Snapshot of the enabled controls, taken once by GetCPUMemoryOC_status and never
        /// refreshed. Its ActiveValue fields are what Compare_BIOS_XTU compares against.
        /// </summary>
        private static List<ClientTuningControl> TuningControls { get; set; }

        /// <summary>
        /// Assigned only at the start of Compare_BIOS_XTU, which Set_TuningID relies on.
        /// </summary>
        private static ITuningLibrary SetTuning;

        static void Main(string[] args)
        {
            Boolean bXTU3SERVICERunning = false;

            outlog.Source = "PowerBIOSServer_Out";
            outlog.Log = "OutLog";
            // The status is read once here, and afterwards only after Refresh, so later checks see
            // current values.
            ServiceController Xtu3Service = new ServiceController();
            Xtu3Service.ServiceName = "XTU3SERVICE";
            if (Xtu3Service.Status == ServiceControllerStatus.Running)
            {
                bXTU3SERVICERunning = true;
                GetCPUMemoryOC_status();
            }
            // Keeps polling until Running. A stopped service is started, and any other state, such
            // as a pending one, just waits another five seconds, so the loop has no limit on how
            // long it waits.
            while (bXTU3SERVICERunning == false)//檢查XTU3SERVICE直到服務.Running
            {
                Thread.Sleep(5000);//等待5秒
                Xtu3Service.Refresh();
                if (Xtu3Service.Status == ServiceControllerStatus.Stopped)
                {
                    Xtu3Service.Start();
                }
                else if (Xtu3Service.Status == ServiceControllerStatus.Running)
                {
                    bXTU3SERVICERunning = true;
                    GetCPUMemoryOC_status();
                }
            }
            // Reached only after one of the two branches above has called GetCPUMemoryOC_status,
            // so TuningControls is filled by then.
            Compare_BIOS_XTU();
        }
        /// <summary>
        /// 檢查當前電源計畫是電源節約嗎? 檢查CPU或者Memtory是否有負數
        /// </summary>
        private static void GetCPUMemoryOC_status()
        {
            Boolean bCPU = false;
            Boolean bITM = false;

            // Creating TuningInfo initializes the tuning library before any control list is
            // requested.
            tuningInfo = new TuningInfo();
            TuningControls = tuningInfo.GetAvailableControls();

            if(TuningControls.Find(x => x.Id == 29)!= null)
            {
                decimal def = TuningControls.Find(x => x.Id == 29).DefaultValue;
                // bCPU is set only when the active value is strictly greater than the default. An
                // equal or lower value, or a missing control, leaves it false.
                if (TuningControls.Find(x => x.Id == 29).ActiveValue > def)
                    bCPU = true;
                else
                    bCPU = false;
            }
            if (TuningControls.Find(x => x.Id == 64) != null)
            {
                // The comparison is textual, so only a value that prints exactly as "0" counts as
                // off.
                if (TuningControls.Find(x => x.Id == 64).ActiveValue.ToString() == "0")
                    bITM = false;
                else
                    bITM = true;
            }
            if (bCPU || bITM)
            {
                outlog.WriteEntry("Arg666^" + 3.ToString());
            }
        }
        private static void Compare_BIOS_XTU()
        {
            // ActiveValue starts at 1 so the PL1 log line has a value even when control 48 is
            // absent or the BIOS branch below skips reading it.
            decimal ActiveValue = 1, BiosValue;
            Boolean bCPU = false;
            Boolean bITM = false;
            try
            {
                // Any exception from WMI, from indexing the byte array or from the SDK ends the
                // method and is written to the event log as an error. Controls already tuned keep
                // their new values.
                SetTuning = TuningLibrary.Instance;
                //wmi BIOS
                ManagementObject mo = new ManagementObject(@"root\WMI", "CLEVO_GET.InstanceName='ACPI\\PNP0C14\\0_0'", null);
                ManagementBaseObject obj = mo.InvokeMethod("GetXMP", null, null);
                //bytes 31 format index : 0,256
                // The array's length is whatever the firmware returns.
                Byte[] bytes = (Byte[])((ManagementBaseObject)obj["Data"])["bytes"];
                // Little-endian 16-bit version. For example, bytes[0]=2 and bytes[1]=0 give 2,
                // which is logged before tuning continues. A version of 1 ends the method without
                // tuning anything.
                Int32 package_ver = (bytes[1] << 8) + bytes[0];
                if (package_ver == 1)
                {
                    return;
                }
                else
                {
                    outlog.WriteEntry("package_ver="+ package_ver);
                }

                // Little-endian 32-bit value from bytes 192 to 195. The low byte fills bits the
                // shifted terms leave zero, so the final | acts like +. For example, 0x88,0x13,0,0
                // gives 5000.
                BiosValue = ((uint)bytes[195] << 24) + ((uint)bytes[194] << 16) + ((uint)bytes[193] << 8) | bytes[192];
				
				// Decimal division keeps fractions, so 5000 gives 5 and 5500 gives 5.5.
				BiosValue /= 1000;
				// A raw value of exactly 1000 selects the alternate source at bytes 8 to 11. That
				// value is applied to control 48 without comparing it to the active value.
				if (BiosValue == 1)
				{
					decimal BiosValue58 = ((uint)bytes[11] << 24) + ((uint)bytes[10] << 16) + ((uint)bytes[9] << 8) | bytes[8];
					BiosValue58 /= 1000;
					if (TuningControls.Find(x => x.Id == 48) != null)
					{
						Set_TuningID(48, BiosValue58);
					}
				}
				else
				{
					if (TuningControls.Find(x => x.Id == 48) != null)
					{
						ActiveValue = TuningControls.Find(x => x.Id == 48).ActiveValue;
						if (BiosValue != ActiveValue)
						{
							Set_TuningID(48, BiosValue);
						}
					}
				}

                // In the branch where BiosValue was 1, ActiveValue is still its initial 1 here.
                outlog.WriteEntry("PL1=" + ActiveValue.ToString() + " B:" + BiosValue.ToString());

                //C Tau 49==>3
                BiosValue = (bytes[203] << 8) | bytes[202];
                if (TuningControls.Find(x => x.Id == 66) != null)
                {
                    ActiveValue = TuningControls.Find(x => x.Id == 66).ActiveValue;
                    if (BiosValue != ActiveValue)
                    {
                        Set_TuningID(66, BiosValue);
                    }
                }

                //if TAU != 0 save8~11 ,set PL2+TAU+ICCMax
                BiosValue = bytes[201];
                if (TuningControls.Find(x => x.Id == 49) != null)
                {
                    ActiveValue = TuningControls.Find(x => x.Id == 49).ActiveValue;
                    if (BiosValue != ActiveValue)
                    {
                        Set_TuningID(49, BiosValue);
                    }
                    // Uses the byte just compared against control 49. Only when it equals 1 is the
                    // 32-bit value at bytes 197 to 200 decoded and applied to control 47.
                    if (BiosValue == 1)
                    {
                        BiosValue = ((uint)bytes[200] << 24) + ((uint)bytes[199] << 16) + ((uint)bytes[198] << 8) | bytes[197];
                        BiosValue /= 1000;//mW->W
                        if (TuningControls.Find(x => x.Id == 47) != null)
                        {
                            ActiveValue = TuningControls.Find(x => x.Id == 47).ActiveValue;
                            if (BiosValue != ActiveValue)
                            {
                                Set_TuningID(47, BiosValue);
                            }
                        }
                    }
                }

                //TVB Control 70==>0
                BiosValue = bytes[208];
                if (TuningControls.Find(x => x.Id == 29) != null)
                {
                    ActiveValue = TuningControls.Find(x => x.Id == 29).ActiveValue;
                    if (BiosValue != ActiveValue)
                    {
                        Set_TuningID(29, BiosValue);
                    }
                    decimal def = TuningControls.Find(x => x.Id == 29).DefaultValue;
                    // Unlike GetCPUMemoryOC_status, bCPU here is judged from the BIOS byte against
                    // the default, not from the control's active value.
                    if (BiosValue > def)
                        bCPU = true;
                    else
                        bCPU = false;
                }
                //TVB Control Cores 71==>1
                BiosValue = bytes[209];
                if (TuningControls.Find(x => x.Id == 30) != null)
                {
                    ActiveValue = TuningControls.Find(x => x.Id == 30).ActiveValue;
                    if (BiosValue != ActiveValue)
                    {
                        Set_TuningID(30, BiosValue);
                    }
                }

                //TVB Offset GT 72==>2
                BiosValue = bytes[210];
                if (TuningControls.Find(x => x.Id == 31) != null)
                {
                    ActiveValue = TuningControls.Find(x => x.Id == 31).ActiveValue;
                    if (BiosValue != ActiveValue)
                    {
                        Set_TuningID(31, BiosValue);
                    }
                }
                //TVB Offset Radio 73==>3
                BiosValue = bytes[211];
                if (TuningControls.Find(x => x.Id == 32) != null)
                {
                    ActiveValue = TuningControls.Find(x => x.Id == 32).ActiveValue;
                    if (BiosValue != ActiveValue)
                    {
                        Set_TuningID(32, BiosValue);
                    }
                }
                //TVB Offset Memory 74==>4
                BiosValue = bytes[212];
                if (TuningControls.Find(x => x.Id == 76) != null)
                {
                    ActiveValue = TuningControls.Find(x => x.Id == 76).ActiveValue;
                    if (BiosValue != ActiveValue)
                    {
                        Set_TuningID(76, BiosValue);
                    }
                }

                //PL2 CAP 54==>9
                BiosValue = (bytes[215] << 8) | bytes[214];
                // Only two bytes are read, so the raw value is at most 65535 and the result is at
                // most 65.535.
                BiosValue /= 1000;
                // Exists gives the same test as the Find-not-null checks used for the other
                // controls.
                if (TuningControls.Exists(x => x.Id == 2) == true)
                {
                    ActiveValue = TuningControls.Find(x => x.Id == 2).ActiveValue;
                    if (BiosValue != ActiveValue)
                    {
                        Set_TuningID(2, BiosValue);
                    }
                }
                //Core OverClock -51 55==>0
                BiosValue = (bytes[217] << 8) | bytes[216];
                // The 16-bit magnitude is multiplied by minus bytes[218]. For example, 0x33,0x00
                // with bytes[218]=1 gives -51, while bytes[218]=0 gives 0.
                BiosValue *= bytes[218] * -1;
                if (TuningControls.Exists(x => x.Id == 34) == true)
                {
                    ActiveValue = TuningControls.Find(x => x.Id == 34).ActiveValue;
                    if (BiosValue != ActiveValue)
                    {
                        Set_TuningID(34, BiosValue);
                    }
                }

                // Reads control 64 from the snapshot taken before this method's tuning calls.
                if (TuningControls.Find(x => x.Id == 64) != null)
                {
                    if (TuningControls.Find(x => x.Id == 64).ActiveValue.ToString() == "0")
                        bITM = false;
                    else
                        bITM = true;
                }
                if (bCPU || bITM)
                {
                    outlog.WriteEntry("Arg666^" + 3.ToString());
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged. Controls tuned before the failure keep their new
                // values.
                outlog.WriteEntry(ex.Message, EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// The ID must be present in TuningControls, because Find returns null otherwise and the
        /// property read throws. Every caller checks this first. The returned success flag comes
        /// from Tune, and the out argument overwrites the local.
        /// </summary>
        private static Boolean Set_TuningID(UInt32 ID, decimal value)
        {
            Boolean rebootRequired = TuningControls.Find(x => x.Id == ID).RequiresReboot;
            return SetTuning.Tune(ID, value, out rebootRequired);
        }

    }
    /// <summary>
    /// Wraps the tuning library: the constructor initializes it, GetAvailableControls returns only
    /// enabled controls, and the other two members delegate to it.
    /// </summary>
    public class TuningInfo
    {

        private readonly ITuningLibrary tuning;

        public TuningInfo()
        {
            // Takes the library's Instance property, the same property Program reads into
            // SetTuning.
            this.tuning = TuningLibrary.Instance;
            this.tuning.Initialize();
        }

        /// <summary>
        /// get all enabled available controls
        /// </summary>
        /// <returns></returns>
        public List<ClientTuningControl> GetAvailableControls()
        {
            // Builds a new list of only the controls whose Enabled flag is set. The null return is
            // reached only when tuning is null.
            if (this.tuning != null)
            {
                List<ClientTuningControl> pll = this.tuning.GetAvailableControls();
                List<ClientTuningControl> pllAvailables = new List<ClientTuningControl>();

                foreach (ClientTuningControl item in pll)
                {
                    if (item.Enabled)
                    {
                        pllAvailables.Add(item);
                    }
                }

                return pllAvailables;
            }
            return null;
        }

        /// <summary>
        /// get the pointer to tuning control instance
        /// </summary>
        public ClientTuningControl GetClientTuningControl(uint controlId)
        {
            if (this.tuning != null)
            {
                // Passes the ID straight to the library, with no filtering on Enabled.
                return this.tuning.GetControl(controlId);
            }
            return null;
        }

        /// <summary>
        /// Tune the specified value according with the control ID.
        /// </summary>
        /// <param name="id">Tuning control id</param>
        /// <param name="value">Desired value</param>
        /// <param name="rebootRequired">Indicate if the operation requires a reboot to take place.</param>
        /// <returns>True if the operation is performed successfully or false in case it fails.</returns>
        public bool Tune(uint id, decimal value, out bool rebootRequired)
        {
            // Delegates without a null check, unlike the two methods above.
            return tuning.Tune(id, value, out rebootRequired);
        }

    }
}
