// Stand-in for the reader maker's .NET SDK (UNIONCOMM.SDK.UCBioBSP) and the FOH02RF / FOH02CRF reader.
// It holds only the members that BiometriaDLL calls and works from the environment:
// UCBIO_DEVICES lists the attached readers as NAME:NAMEID entries (NAMEID in hex, comma-separated)
// and UCBIO_FINGERS names the file whose bytes the capture window takes as the finger.
using System;
using System.IO;
using System.Linq;

namespace UNIONCOMM.SDK.UCBioBSP
{
    public class UCBioAPI
    {
        private const uint Failed = 1;

        public class Type
        {
            public class HFIR
            {
                internal byte[] Data;
            }

            public class FIR
            {
                public byte[] Data;
            }

            public class FIR_PAYLOAD
            {
                public string Data;
            }

            public class WINDOW_OPTION
            {
                public string CaptionMsg;
                public string CancelMsg;
            }

            public class DEVICE_INFO_EX
            {
                public string Name;
                public byte NameID;
                public byte Instance;
            }

            public enum TEMPLATE_TYPE
            {
                SIZE400 = 400
            }
        }

        public uint EnumerateDevice(out uint nNumDevice, out short[] nDeviceID, out Type.DEVICE_INFO_EX[] deviceInfo)
        {
            string[] entries = (Environment.GetEnvironmentVariable("UCBIO_DEVICES") ?? "")
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            nNumDevice = (uint)entries.Length;
            nDeviceID = new short[entries.Length];
            deviceInfo = new Type.DEVICE_INFO_EX[entries.Length];
            for (int i = 0; i < entries.Length; i++)
            {
                string[] parts = entries[i].Split(':');
                byte nameId = Convert.ToByte(parts[1], 16);
                byte instance = (byte)deviceInfo.Take(i).Count(d => d.NameID == nameId);
                deviceInfo[i] = new Type.DEVICE_INFO_EX { Name = parts[0], NameID = nameId, Instance = instance };
                nDeviceID[i] = (short)(nameId + (instance << 8));
            }
            return 0;
        }

        public uint OpenDevice(short nDeviceID)
        {
            EnumerateDevice(out uint nNumDevice, out short[] ids, out Type.DEVICE_INFO_EX[] deviceInfo);
            return ids.Contains(nDeviceID) ? 0 : Failed;
        }

        public uint CloseDevice(short nDeviceID)
        {
            return 0;
        }

        // The capture window: it shows its caption and cancel text, then takes the finger from the
        // file that UCBIO_FINGERS names. No readable file is a cancelled window.
        public uint Enroll(ref Type.HFIR hStoredFIR, out Type.HFIR hNewFIR, Type.FIR_PAYLOAD payload,
                           int timeout, Type.HFIR hAuditData, Type.WINDOW_OPTION option)
        {
            Console.WriteLine("[{0}] {1}", option.CaptionMsg, option.CancelMsg);
            hNewFIR = null;
            string path = Environment.GetEnvironmentVariable("UCBIO_FINGERS");
            if (!File.Exists(path))
                return Failed;
            hNewFIR = new Type.HFIR { Data = File.ReadAllBytes(path) };
            return 0;
        }

        public uint GetFIRFromHandle(Type.HFIR hFIR, out Type.FIR fir)
        {
            fir = new Type.FIR { Data = hFIR.Data };
            return 0;
        }

        public class Export
        {
            public Export(UCBioAPI api)
            {
            }

            public class TEMPLATE_DATA
            {
                public byte[] Data;
            }

            public class FINGER_DATA
            {
                public byte FingerID;
                public TEMPLATE_DATA[] Template;
            }

            public class EXPORT_DATA
            {
                public FINGER_DATA[] FingerInfo;
            }

            // Each finger is two templates of the given size; the last one is padded with zeros.
            public uint FIRToTemplate(Type.FIR fir, out EXPORT_DATA exportData, Type.TEMPLATE_TYPE type)
            {
                int size = (int)type;
                exportData = new EXPORT_DATA { FingerInfo = new FINGER_DATA[(fir.Data.Length + 2 * size - 1) / (2 * size)] };
                for (int f = 0; f < exportData.FingerInfo.Length; f++)
                {
                    exportData.FingerInfo[f] = new FINGER_DATA { FingerID = (byte)(f + 1), Template = new TEMPLATE_DATA[2] };
                    for (int t = 0; t < 2; t++)
                    {
                        byte[] data = new byte[size];
                        int start = (2 * f + t) * size;
                        if (start < fir.Data.Length)
                            Array.Copy(fir.Data, start, data, 0, Math.Min(size, fir.Data.Length - start));
                        exportData.FingerInfo[f].Template[t] = new TEMPLATE_DATA { Data = data };
                    }
                }
                return 0;
            }
        }
    }
}
