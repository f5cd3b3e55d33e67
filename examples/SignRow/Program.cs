using System;
using TaldaZo;

namespace SignRow
{
    /// <summary>
    /// Signs one row of an XML file, then prints what the signature check says of that row and of
    /// the whole document. Usage: SignRow FILE [ROW]
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: SignRow FILE [ROW]");
                return 2;
            }
            string file = args[0];
            int row = args.Length > 1 ? int.Parse(args[1]) : 0;

            DSigRtnCodes signed = XMLDigitalSignatures.SignXMLRow(file, row, XMLDigitalSignatures.DEF_XMLTAGNAME,
                Environment.UserName, DateTime.Now, "Reviewed");
            Console.WriteLine("Signing row {0}: {1}", row, signed);

            string text;
            DSigRtnCodes rowCheck = XMLDigitalSignatures.VerifyXMLRow(file, row, XMLDigitalSignatures.DEF_XMLTAGNAME, true, out text);
            Console.WriteLine();
            Console.WriteLine("Row {0}: {1}", row, rowCheck);
            Console.WriteLine(text);

            DSigRtnCodes docCheck = XMLDigitalSignatures.VerifyXMLRow(file, -1, XMLDigitalSignatures.DEF_XMLTAGNAME, false, out text);
            Console.WriteLine();
            Console.WriteLine("Whole document: {0}", docCheck);
            Console.WriteLine(text);
            return signed == DSigRtnCodes.Success && rowCheck == DSigRtnCodes.Success && docCheck == DSigRtnCodes.Success ? 0 : 1;
        }
    }
}
