/*
 * Exposes fingerprint enrollment, smart-card serial reading and an 8-bit checksum to COM callers
 * through IBiometria. getBytesBio hands an id to get_fir, which takes the first attached reader
 * with an accepted name, runs the UCBioBSP enroll window, exports the captured templates and puts
 * a 59-byte header in front of them. It leaves the checksum of that buffer in the checksum field.
 * GetCardNum calls the native library directly through the P/Invoke declarations to open a device,
 * read a serial and release the device. All state is static, so every instance shares the caption
 * texts, the last error message and the last checksum.
 */
using System;
using System.Runtime.InteropServices;
using UNIONCOMM.SDK.UCBioBSP;
using Type = UNIONCOMM.SDK.UCBioBSP.UCBioAPI.Type;

namespace Biometriadll
{
    /// <summary>
    /// COM sees a dual interface. Its GUID and member order form the contract that compiled clients
    /// bind to, so changing either affects existing callers.
    /// </summary>
    [Guid("C485B57D-DDCA-4712-A45B-69107CDD3F20")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IBiometria
    {
        string Nome_empresa { get; set; }
        string msg_saida { get; set; }
        /// <summary>
        /// This property is read-only to callers. get_fir and GetCardNum reset the field at their
        /// start, and get_fir fills it when a step fails.
        /// </summary>
        string msg_erro { get; }
        /// <summary>
        /// This holds the checksum of the last buffer built by get_fir. It is cleared at the start
        /// of each get_fir call, and CalculaCheckSum8 does not change it.
        /// </summary>
        string CheckSum8 { get; }
        string GetCardNum();
        byte[] getBytesBio(string id);
        void CalculaCheckSum8(ref byte[] dados, ref string chk);
    }

    /// <summary>
    /// With ClassInterfaceType.None, COM clients reach this class only through IBiometria.
    /// </summary>
    [Guid("4221E316-A4F3-4B05-AE36-924F324B52D5")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class BiometriaDLL : IBiometria
    {
        /// <summary>
        /// GetCardNum uses these raw entry points (Init, OpenDevice, SC_ReadSerial, CloseDevice,
        /// Terminate) with the integer handle returned by Init. get_fir uses the managed UCBioAPI
        /// wrapper instead.
        /// </summary>
        [DllImport(_dllLocation, EntryPoint = "UCBioAPI_Init")]
        static extern int UCBioAPI_Init(out int phandler);

        [DllImport(_dllLocation, EntryPoint = "UCBioAPI_EnumerateDevice")]
        static extern uint UCBioAPI_EnumerateDevice(int handle, out uint nNumDevice,
            out Int16[] nDeviceID, out ucbioapi_deviceinfoex[] m_DeviceInfoEx);

        [DllImport(_dllLocation, EntryPoint = "UCBioAPI_OpenDevice")]
        static extern uint UCBioAPI_OpenDevice(int hHandle, short nDeviceID);

        [DllImport(_dllLocation, EntryPoint = "UCBioAPI_SC_ReadSerial")]
        static extern uint UCBioAPI_SC_ReadSerial(int hHandle, out cartao pResultBuff,
            out ushort nResultLen, ushort wLed);

        [DllImport(_dllLocation, EntryPoint = "UCBioAPI_Terminate")]
        static extern uint UCBioAPI_Terminate(int hHandle);

        [DllImport(_dllLocation, EntryPoint = "UCBioAPI_CloseDevice")]
        static extern uint UCBioAPI_CloseDevice(int hHandle, short nDeviceID);

        /// <summary>
        /// DllImport arguments must be compile-time constants. The library is loaded from this
        /// absolute path.
        /// </summary>
        private const string _dllLocation = "C:\\Windows\\system32\\UCBioBSP.dll";

        public string Nome_empresa
        {
            get { return nome; }
            set { nome = value; }
        }
        public string msg_saida
        {
            get { return msg; }
            set { msg = value; }
        }

        public string msg_erro
        {
            get { return msgerro; }
        }

        public string CheckSum8
        {
            get { return checksum; }
        }

        /// <summary>
        /// get_fir creates or resets these fields on each call. Because they are static, two
        /// overlapping calls would share them.
        /// </summary>
        static Type.HFIR m_hEnrolledFIR;
        static UCBioAPI m_UCBioAPI;
        static Int16 m_OpenedDeviceID;
        static Type.DEVICE_INFO_EX[] m_DeviceInfoEx;

        /// <summary>
        /// nome and msg become the caption and cancel text of the enroll window, so a caller must
        /// set them before getBytesBio for the change to take effect.
        /// </summary>
        static string nome = "A sua empresa";
        static string msg = "Deseja sair";
        static string msgerro = "";
        static string checksum = "";

        #region Utils Function
        /// <summary>
        /// This renders the value as uppercase hex, at least two digits. For example, 0xA gives
        /// "0A" and 0x1234 gives "1234".
        /// </summary>
        static string intToHexString(uint b)
        {
            return padString(b.ToString("X"));
        }
        static string padString(string s)
        {
            while (s.Length < 2)
                s = "0" + s;

            return s;
        }

        /// <summary>
        /// Returns null when no accepted reader opens or when enrollment yields no handle, with
        /// msgerro saying why. On success it returns the header plus template bytes and updates
        /// checksum.
        /// </summary>
        static byte[] get_fir(string id)
        {


            m_UCBioAPI = new UCBioAPI();

            m_OpenedDeviceID = 0;
            m_hEnrolledFIR = null;
            msgerro = "";
            checksum = "";
            // nNumDevice bounds the loop below, and m_DeviceInfoEx is indexed in step with it.
            uint ret = m_UCBioAPI.EnumerateDevice(out UInt32 nNumDevice, out Int16[] nDeviceID, out m_DeviceInfoEx);

            byte[] retorno = null;
            try
            {
                if (nNumDevice > 0)
                {
                    for (int i = 0; i < nNumDevice; i++)
                    {
                        // Only devices with these names are tried. Others are skipped, and the loop
                        // returns after the first match.
                        if (m_DeviceInfoEx[i].Name == "FOH02RF" || m_DeviceInfoEx[i].Name == "FOH02CRF")
                        {
                            short nDeviceID1 = 0xff;
                            unchecked
                            {
                                // The NameID and Instance values are combined into the ID that
                                // OpenDevice expects. For example, NameID 0x0A and Instance 1 give
                                // 0x010A. unchecked lets the sum wrap into a short.
                                nDeviceID1 = (Int16)(m_DeviceInfoEx[i].NameID + (m_DeviceInfoEx[i].Instance << 8));
                            }
                            m_UCBioAPI.CloseDevice(m_OpenedDeviceID); //Cls
                            ret = m_UCBioAPI.OpenDevice(nDeviceID1);
                            if (ret == 0)
                            {
                                m_OpenedDeviceID = nDeviceID1;

                                Int32 nTimeout = -1;

                                //Enroll
                                Type.FIR_PAYLOAD fPayload = new Type.FIR_PAYLOAD();
                                // The id must parse as an unsigned 32-bit number. Otherwise
                                // Convert throws before the enroll window opens, and the finally
                                // block still runs.
                                fPayload.Data = Convert.ToUInt32(id).ToString();
                                Type.WINDOW_OPTION option = new Type.WINDOW_OPTION
                                {
                                    CaptionMsg = nome,
                                    CancelMsg = msg
                                };


                                ret = m_UCBioAPI.Enroll(ref m_hEnrolledFIR, out Type.HFIR m_hOutputFIR, fPayload,
                                                        nTimeout, null, option);
                                if (ret == 0)
                                {
                                    m_hEnrolledFIR = m_hOutputFIR;

                                    if (m_hEnrolledFIR == null)
                                    {
                                        msgerro = "Não foi possível dectetar digital !";
                                        return null;
                                    }

                                    //FIRToData
                                    UCBioAPI.Export Export = new UCBioAPI.Export(m_UCBioAPI);

                                    m_UCBioAPI.GetFIRFromHandle(m_hEnrolledFIR, out Type.FIR m_EnrolledFIR);
                                    Export.FIRToTemplate(m_EnrolledFIR, out UCBioAPI.Export.EXPORT_DATA m_ExportData, Type.TEMPLATE_TYPE.SIZE400);
                                    int finger = int.Parse(m_ExportData.FingerInfo[0].FingerID.ToString());

                                    //portimport com qq dedo
                                    byte[] idb = BitConverter.GetBytes(Convert.ToUInt32(id));

                                    DateTime data = DateTime.Now;
                                    byte[] dia = BitConverter.GetBytes(data.Day);
                                    byte[] mes = BitConverter.GetBytes(data.Month);
                                    byte[] ano = BitConverter.GetBytes((short)data.Year);
                                    byte[] hora = BitConverter.GetBytes(data.Hour);
                                    byte[] min = BitConverter.GetBytes(data.Minute);
                                    byte[] sec = BitConverter.GetBytes(data.Second);

                                    // Header layout: bytes 0–3 hold the id, byte 4 the first head
                                    // token, bytes 8–9 the year in machine order, bytes 10–14
                                    // month, day, hour, minute and second (low byte only), bytes
                                    // 15–55 zero, and bytes 56–58 the last three tokens.
                                    byte[] BHead = new byte[59];
                                    string head = "41 01 20 03"; //portimport
                                    string[] headParts = head.Split(' ');

                                    BHead[0] = idb[0];
                                    BHead[1] = idb[1];
                                    BHead[2] = idb[2];
                                    BHead[3] = idb[3];
                                    BHead[4] = Convert.ToByte(Convert.ToInt32(headParts[0], 16));  //merge l1
                                    //5 a 7 todas as solitacoes
                                    BHead[8] = ano[0];  //portimport
                                    BHead[9] = ano[1];
                                    BHead[10] = mes[0];
                                    BHead[11] = dia[0];
                                    BHead[12] = hora[0];
                                    BHead[13] = min[0];
                                    BHead[14] = sec[0];

                                    for (int e = 15; e < 56; e++)  //reservados
                                        BHead[e] = 0;

                                    BHead[56] = Convert.ToByte(Convert.ToInt32(headParts[1], 16)); //merge l2
                                    BHead[57] = Convert.ToByte(Convert.ToInt32(headParts[2], 16));//merge l3
                                    BHead[58] = Convert.ToByte(Convert.ToInt32(headParts[3], 16));//merge l4

                                    // The size is 803 bytes per finger plus 56. For example, two
                                    // fingers give 2*800 + 2*3 + 56 = 1662.
                                    retorno = new byte[(m_ExportData.FingerInfo.Length * 800) + (m_ExportData.FingerInfo.Length * 3) + 56];

                                    int c = 0;
                                    for (; c < BHead.Length; c++)
                                        retorno[c] = BHead[c];

                                    // For each finger, template 0 is copied and then template 1.
                                    // The three bytes from BHead[56..58] go between fingers but
                                    // not after the last one.
                                    for (int j = 0; j < m_ExportData.FingerInfo.Length; j++)
                                    {
                                        //colocando meta e minultia
                                        foreach (byte b in m_ExportData.FingerInfo[j].Template[0].Data)
                                            retorno[c++] = b;

                                        foreach (byte b in m_ExportData.FingerInfo[j].Template[1].Data)
                                            retorno[c++] = b;

                                        if (j + 1 < m_ExportData.FingerInfo.Length)
                                        {
                                            retorno[c++] = BHead[56];
                                            retorno[c++] = BHead[57];
                                            retorno[c++] = BHead[58];
                                        }
                                    }

                                    // The checksum covers the whole buffer, header included.
                                    checksum = CalculaCheckSum(retorno);
                                }
                                // retorno stays null when enroll failed.
                                return retorno;
                            }
                            // This branch is reached only when OpenDevice failed. One specific
                            // status gets the driver message, and every other status gets the
                            // generic one.
                            if (ret == 0x201)
                            {
                                msgerro = "Driver não esta instalado ";
                            }
                            else
                            {
                                msgerro = "Função enroll falhou! - ";
                            }

                            return null;
                        }
                    }
                }
                else
                    msgerro = "Hadware não encontrado";
            }
            finally
            {
                // The enrolled handle is cleared and the opened reader closed on every exit path,
                // including exceptions.
                m_hEnrolledFIR = null;
                // An ID of 0 means no device was opened during this call, so nothing is closed.
                if (m_OpenedDeviceID != 0)
                    m_UCBioAPI.CloseDevice(m_OpenedDeviceID);
            }
            // This is reached when no device was found, or when none had an accepted name. In the
            // second case retorno is null and msgerro stays empty.
            return retorno;
        }
        #endregion

        #region Get_CardNum
        /// <summary>
        /// The five uints are marshaled inline as 20 bytes. GetCardNum reads only the first two.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct cartao
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)] public uint[] cartaocod;
        };

        /// <summary>
        /// Returns an empty string if Init fails, if neither device ID opens, or if the read fails.
        /// Unlike get_fir, this method sets no error message.
        /// </summary>
        public string GetCardNum()
        {
            string cod = "";
            msgerro = "";
            cartao scardser;
            int hHandle;
            int ret = UCBioAPI_Init(out hHandle);
            if (ret == 0)
            {
                // Device 0x13 is tried first. If it fails to open, 0x1f is tried, and whichever ID
                // opened is the one closed later.
                Int16 nDeviceID1 = 0x13;
                uint ret_dev = UCBioAPI_OpenDevice(hHandle, nDeviceID1);
                if (ret_dev != 0)
                {
                    nDeviceID1 = 0x1f;
                    ret_dev = UCBioAPI_OpenDevice(hHandle, nDeviceID1);
                }
                if (ret_dev == 0)
                {
                    // nResultLen is an out parameter, so this starting value is overwritten by the call.
                    ushort nResultLen = 5;
                    UInt16 wLed = 0x1;
                    ret_dev = UCBioAPI_SC_ReadSerial(hHandle, out scardser, out nResultLen, wLed);
                    if (ret_dev == 0)
                    {
                        // The first word is padded to eight hex digits, and the second word is
                        // appended as at least two digits. For example, 0x1234 and 0x5 give
                        // "0000123405".
                        string hex = intToHexString(scardser.cartaocod[0]);

                        while (hex.Length < 8)
                            hex = "0" + hex;
                        hex = hex + intToHexString(scardser.cartaocod[1]);

                        // The byte order of the first word is reversed, then the first two hex
                        // digits of the second word are appended. "0000123405" becomes
                        // "3412000005".
                        string reversedHex = hex.Substring(6, 2) + hex.Substring(4, 2) + hex.Substring(2, 2) + hex.Substring(0, 2) + hex.Substring(8, 2);

                        // The reversed hex is parsed as a long and zero-padded to 14 decimal
                        // digits. 0x3412000005 gives "00223640289285".
                        cod = long.Parse(reversedHex, System.Globalization.NumberStyles.HexNumber).ToString("00000000000000");
                    }
                    UCBioAPI_CloseDevice(hHandle, nDeviceID1);
                }
                // The device is closed before Terminate releases the handle, and Terminate runs
                // even when no device opened.
                UCBioAPI_Terminate(hHandle);
            }
            return cod;
        }
        #endregion

        #region CheckSum
        /// <summary>
        /// Sums the bytes and keeps the total modulo 256 as two uppercase hex digits. For example,
        /// 0xFF and 0x02 give 257 % 256 = 1, which is "01". An empty array gives "00" and null
        /// gives "".
        /// </summary>
        private static string CalculaCheckSum(byte[] values)
        {
            int total = 0;
            string hex = "";

            if (values == null)
                return "";

            for (int i = 0; i < values.Length; i++)
                total += values[i];

            total = total % 256;
            hex = total.ToString("X");
            if (hex.Length == 1)
                hex = "0" + hex;

            return hex;
        }
        #endregion

        #region get_fir
        [StructLayout(LayoutKind.Sequential)]
        private struct fir_payload
        {
            [MarshalAs(UnmanagedType.I4)] public Int32 Length; // 4000

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4000)]
            public byte[] Data;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct ucbioapi_deviceinfoex
        {
            [MarshalAs(UnmanagedType.U2)] public ushort NameID; //device id

            [MarshalAs(UnmanagedType.U2)] public ushort Instance; //device instance

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] string Name;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] string Description;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] string Dll;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] string Sys;

            [MarshalAs(UnmanagedType.U4)] public uint Brightness;

            [MarshalAs(UnmanagedType.U4)] public uint Contrast;

            [MarshalAs(UnmanagedType.U4)] public uint Gain;

            public uint[] Reserved;
        };

        /// <summary>
        /// COM entry point for enrollment. Callers read CheckSum8 and msg_erro afterwards.
        /// </summary>
        public byte[] getBytesBio(string id)
        {
            return get_fir(id);
        }

        /// <summary>
        /// This only writes the result to chk and leaves the CheckSum8 property unchanged.
        /// </summary>
        public void CalculaCheckSum8(ref byte[] dados, ref string chk)
        {
            chk = CalculaCheckSum(dados);
        }
        #endregion
    }
}
