/*
 * Runs one capture from the command line by setting the company name and optional exit message on
 * a BiometriaDLL and asking getBytesBio for the record of the given id. It then prints the record
 * size and checksum or the error message, followed by a recomputed checksum and the card number.
 */
using System;
using Biometriadll;

namespace Example
{
    // The calling program's part: Example.exe <id> <Nome_empresa> [msg_saida]
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: Example.exe <id> <Nome_empresa> [msg_saida]");
                return 2;
            }
            IBiometria bio = new BiometriaDLL();
            bio.Nome_empresa = args[1];
            if (args.Length > 2)
                bio.msg_saida = args[2];

            byte[] record;
            try
            {
                // A non-numeric id throws here instead of returning null, so the program exits
                // with 1 before any checksum or card read.
                record = bio.getBytesBio(args[0]);
            }
            catch (Exception e) when (e is FormatException || e is OverflowException)
            {
                Console.WriteLine("invalid id \"{0}\": {1}", args[0], e.Message);
                return 1;
            }
            if (record == null)
                Console.WriteLine("msg_erro: " + bio.msg_erro);
            else
                Console.WriteLine("record: {0} bytes, CheckSum8 {1}", record.Length, bio.CheckSum8);

            string chk = "";
            // A null record leaves chk empty without throwing, so this also runs after a failed
            // capture.
            bio.CalculaCheckSum8(ref record, ref chk);
            Console.WriteLine("CalculaCheckSum8: " + chk);
            Console.WriteLine("GetCardNum: " + bio.GetCardNum());
            return 0;
        }
    }
}
