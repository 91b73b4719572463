/*
 * Reads a citizen card through CCReaderAPI, optionally with the address. Reader exceptions are
 * mapped by their numeric code to plain exceptions with short messages. The cancel code instead
 * ends with an empty Citizen being returned.
 */
using LeitorCC;
using System;

namespace NativeMessageProcessing
{
    public static class ReadCC
    {
        public static Citizen ReadCCT(bool readAddress = false)
        {
            CCReaderAPI reader = new CCReaderAPI();

            try
            {
                return reader.Read(readAddress);
            }
            catch (eidpt.PteidException ex)
            {
                // For a message such as "Error Code : 1104", splitting on the marker leaves "1104"
                // as the first piece, which is then parsed.
                int errCode = int.Parse(ex.Message.Split(new string[] { "Error Code : " }, StringSplitOptions.RemoveEmptyEntries)[0]);
                switch (errCode)
                {
                    case 1101:
                        throw new Exception("unknown error");
                    case 1104:
                        throw new Exception("Could not read card");
                    case 1109:
                        // Cancel does not throw; it falls through to return an empty Citizen.
                        Console.WriteLine("canceled by user");
                        break;
                    case 1210:
                        throw new Exception("invalid card");
                    default:
                        throw new Exception("unexpected error");
                }
            }
            return new Citizen();
        }
    }
}
