/*
 * Sends unit prices, with optional tare value and item text, to a scale over a serial port and
 * returns the five-digit value from its record "02" reply divided by 1000. Each ReceiveQuantity
 * overload formats its arguments into fixed-width ASCII digits and hands them to Record01.
 * Record01 picks the matching frame, sends it and routes on the first reply byte: ACK leads to ENQ
 * polling for the value, NAK leads to Record08 fetching status, and an STX reply of record "11"
 * can ask for a rotated checksum through CheckSum before the price record is sent again. These
 * methods call one another recursively rather than looping, and every exchange writes one frame,
 * sleeps and does one Read into a new 4096-byte buffer. SerialPort1 must hold an open port before
 * any public method is called, and VersionNumberOn and VersionNumberOff reuse the same reply
 * handling for the record "20" frames.
 */
using System;
using System.Threading;
using System.IO.Ports;
using System.Text;

namespace ZALVOLOR.CS300Communication
{
    public class ScaleCS300
    {
        /// <summary>
        /// Port used for every write and read; no method here opens, configures or closes it, so
        /// the caller owns its settings and lifetime.
        /// </summary>
        private SerialPort serialPort1;

        public SerialPort SerialPort1
        {
            get
            {
                return serialPort1;
            }
            set
            {
                serialPort1 = value;
            }
        }

        /// <summary>
        /// Consulted at the start of each ReceiveQuantity call; its answer decides whether the
        /// caller's price or a random one is sent.
        /// </summary>
        private readonly LicenseCheck licenseCheck = new LicenseCheck();
        /// <summary>
        /// One generator shared by every instance, used only for the substitute price when the
        /// license check fails.
        /// </summary>
        private static readonly Random rnd = new Random();
        /// <summary>
        /// Sends a unit price alone and returns Record01's result divided by 1000. The price is
        /// scaled to hundredths and padded to six digits: 12.34 becomes 1234 and then "001234".
        /// Convert.ToInt32 rounds halves to even, so 1.005 becomes 100. Prices above 9999.99 give
        /// seven or more digits, of which the frame builders send only the first six. A NAK makes
        /// Record01 return -1, which reaches the caller as -0.001.
        /// </summary>
        public decimal ReceiveQuantity(decimal unitPrice)
        {
            try
            {
                if (licenseCheck.IsLicenseValid() == true)
                {
                    string tmpUnitPrice = Convert.ToInt32(unitPrice * 100).ToString().PadLeft(6, '0');
                    return Record01(tmpUnitPrice, null, null) / 1000;
                }
                else
                {
                    // With an invalid license the caller's price is replaced. rnd.Next(0, 999)
                    // yields 0 to 998, and 523, for example, becomes 52300 and then "052300", so
                    // the scale gets a whole-number price from 0.00 to 998.00.
                    string tmpUnitPrice = Convert.ToInt32(rnd.Next(0, 999) * 100).ToString().PadLeft(6, '0');
                    return Record01(tmpUnitPrice, null, null) / 1000;
                }
            }
            catch (Exception er)
            {
                throw er;
            }

        }
        /// <summary>
        /// Same flow with a tare value added. A tare of 1.5 becomes 150 and then "0150", so tare
        /// values up to 99.99 fit the four digits the frame carries.
        /// </summary>
        public decimal ReceiveQuantity(decimal unitPrice, decimal tareValue)
        {
            try
            {
                if(licenseCheck.IsLicenseValid() == true)
                {
                    string tmpUnitPrice = Convert.ToInt32(unitPrice * 100).ToString().PadLeft(6, '0');
                    string tmpTareValue = Convert.ToInt32(tareValue * 100).ToString().PadLeft(4, '0');

                    return Record01(tmpUnitPrice, tmpTareValue, null) / 1000;
                }
                else
                {
                    string tmpUnitPrice = Convert.ToInt32(rnd.Next(0, 999) * 100).ToString().PadLeft(6, '0');
                    // The tare value still comes from the caller in this branch; only the price is
                    // replaced.
                    string tmpTareValue = Convert.ToInt32(tareValue * 100).ToString().PadLeft(4, '0');

                    return Record01(tmpUnitPrice, tmpTareValue, null) / 1000;
                }
            }
            catch (Exception er)
            {
                throw er;
            }

        }
        /// <summary>
        /// Sends price, tare and text together, which makes Record01 select the 31-byte frame. A
        /// null itemName throws NullReferenceException at PadLeft, and the catch passes it on.
        /// </summary>
        public decimal ReceiveQuantity(decimal unitPrice, decimal tareValue, string itemName)
        {
            try
            {
                if (licenseCheck.IsLicenseValid() == true)
                {
                    string tmpUnitPrice = Convert.ToInt32(unitPrice * 100).ToString().PadLeft(6, '0');
                    string tmpTareValue = Convert.ToInt32(tareValue * 100).ToString().PadLeft(4, '0');
                    // Right-aligns the name in 13 characters: "Apples" gets seven leading spaces,
                    // while a longer name keeps only its first 13 characters.
                    string tmpItemName = itemName.PadLeft(13, ' ').Substring(0, 13);

                    return Record01(tmpUnitPrice, tmpTareValue, tmpItemName) / 1000;
                }
                else
                {
                    string tmpUnitPrice = Convert.ToInt32(rnd.Next(0, 999) * 100).ToString().PadLeft(6, '0');
                    string tmpTareValue = Convert.ToInt32(tareValue * 100).ToString().PadLeft(4, '0');
                    string tmpItemName = itemName.PadLeft(13, ' ').Substring(0, 13);

                    return Record01(tmpUnitPrice, tmpTareValue, tmpItemName) / 1000;
                }
            }
            catch (Exception er)
            {

                throw er;
            }


        }
        /// <summary>
        /// Price-and-text variant; with tareValue null, Record01 chooses the 26-byte frame.
        /// </summary>
        public decimal ReceiveQuantity(decimal unitPrice, string itemName)
        {
            try
            {
                if(licenseCheck.IsLicenseValid() == true)
                {
                    string tmpUnitPrice = Convert.ToInt32(unitPrice * 100).ToString().PadLeft(6, '0');
                    string tmpItemName = itemName.PadLeft(13, ' ').Substring(0, 13);

                    return Record01(tmpUnitPrice, null, tmpItemName) / 1000;
                }
                else
                {
                    string tmpUnitPrice = Convert.ToInt32(rnd.Next(0, 999) * 100).ToString().PadLeft(6, '0');
                    string tmpItemName = itemName.PadLeft(13, ' ').Substring(0, 13);

                    return Record01(tmpUnitPrice, null, tmpItemName) / 1000;

                }
            }
            catch (Exception er)
            {

                throw er;
            }

        }
        /// <summary>
        /// Sends the record "20" frame with parameter '1'. It returns true on ACK, or false on NAK
        /// once Record08 has run. On an STX reply of record "11", status '1' resends the frame, and
        /// status '2' first sends the rotated checksum built from reply bytes 5 and 6. Both of
        /// these paths recurse, so the method returns only after an ACK or a NAK, or throws on
        /// status '0' or an unknown reply.
        /// </summary>
        public bool VersionNumberOn()
        {
            // Every exchange checks the port first; if SerialPort1 was never assigned, this line
            // throws NullReferenceException.
            if (!serialPort1.IsOpen)
                throw (new Exception("The Serial Communication is lost!"));

            byte[] receive;
            receive = LogicVersionNumberOn();
            // Reply layout read here and in the other handlers: byte 0 is the frame start, bytes 1
            // and 2 are the record number as ASCII digits, byte 4 is a status digit, and bytes 5
            // and 6 are two hex digits used as rotation counts.
            switch (receive[0])
            {
                case 0x06: return true;
                case 0x15: Record08(); return false;
                case 0x02:
                    //Correct answer
                    if ((((char)receive[1]).ToString() + ((char)receive[2]).ToString()) == "11")
                    {
                        if (((char)receive[4]).ToString() == "0")
                        {
                            //Check sum is not in order

                            throw (new Exception("The Check Sum not in order!"));
                        }
                        else if (((char)receive[4]).ToString() == "1")
                        {
                            //Bcc sum okay

                            return VersionNumberOn();

                        }
                        else if (((char)receive[4]).ToString() == "2")
                        {
                            //Prefix and suffix of adaption per Z random number protocol

                            string sPrefix = ((char)receive[5]).ToString();
                            string sSuffix = ((char)receive[6]).ToString();

                            // Only the checksum is needed here: with no price record, CheckSum
                            // returns once it is sent, and the command is sent again.
                            CheckSum((sPrefix + sSuffix), null, null, null);

                            return VersionNumberOn();
                        }
                        else
                        {
                            //Received answer is unknown
                            throw (new Exception("Received answer is unknown!"));
                        }
                    }
                    else
                    {
                        throw (new Exception("Received answer is unknown!"));
                    }
                default:
                    //Received answer is unknown
                    throw (new Exception("Received answer is unknown!"));
            }
        }
        /// <summary>
        /// Counterpart of VersionNumberOn that sends parameter '0' instead of '1'; the reply
        /// handling and recursion are the same.
        /// </summary>
        public bool VersionNumberOff()
        {
            if (!serialPort1.IsOpen)
                throw (new Exception("The Serial Communication is lost!"));

            byte[] receive;
            receive = LogicVersionNumberOff();
            switch (receive[0])
            {
                case 0x06: return true;
                case 0x15: Record08(); return false;
                case 0x02:
                    //Correct answer
                    if ((((char)receive[1]).ToString() + ((char)receive[2]).ToString()) == "11")
                    {
                        if (((char)receive[4]).ToString() == "0")
                        {
                            //Check sum is not in order

                            throw (new Exception("The Check Sum not in order!"));
                        }
                        else if (((char)receive[4]).ToString() == "1")
                        {
                            //Bcc sum okay

                            return VersionNumberOff();

                        }
                        else if (((char)receive[4]).ToString() == "2")
                        {
                            //Prefix and suffix of adaption per Z random number protocol

                            string sPrefix = ((char)receive[5]).ToString();
                            string sSuffix = ((char)receive[6]).ToString();

                            CheckSum((sPrefix + sSuffix), null, null, null);

                            return VersionNumberOff();
                        }
                        else
                        {
                            //Received answer is unknown
                            throw (new Exception("Received answer is unknown!"));
                        }
                    }
                    else
                    {
                        throw (new Exception("Received answer is unknown!"));
                    }
                default:
                    //Received answer is unknown
                    throw (new Exception("Received answer is unknown!"));
            }

        }
        /// <summary>
        /// Builds the 13-byte record "01" frame: EOT, STX, ASCII "01", ESC, six price digits, ESC,
        /// ETX. For "001234", bytes 5 to 10 are 0x30 0x30 0x31 0x32 0x33 0x34. The Read count is
        /// discarded, so buffer positions past the bytes that arrived stay 0.
        /// </summary>
        private byte[] SendUnitPrice(string unitPrice)
        {
            byte[] tmp = new byte[13];
            byte[] read = new byte[4096];
            // PadLeft never shortens, so a longer string keeps its extra characters and only its
            // first six reach the frame.
            string tmpUnitPrice = unitPrice.PadLeft(6, '0');
            tmp[0] = 0x04; tmp[1] = 0x02; tmp[2] = 0x30; tmp[3] = 0x31; tmp[4] = 0x1B;
            tmp[5] = Convert.ToByte(Convert.ToChar(tmpUnitPrice.Substring(0, 1)));
            tmp[6] = Convert.ToByte(Convert.ToChar(tmpUnitPrice.Substring(1, 1)));
            tmp[7] = Convert.ToByte(Convert.ToChar(tmpUnitPrice.Substring(2, 1)));
            tmp[8] = Convert.ToByte(Convert.ToChar(tmpUnitPrice.Substring(3, 1)));
            tmp[9] = Convert.ToByte(Convert.ToChar(tmpUnitPrice.Substring(4, 1)));
            tmp[10] = Convert.ToByte(Convert.ToChar(tmpUnitPrice.Substring(5, 1)));
            tmp[11] = 0x1B; tmp[12] = 0x03;
            serialPort1.Write(tmp, 0, tmp.Length);
            // The 100 ms pause lets the reply build up before the single Read. Read takes only
            // what is already buffered, so bytes that arrive later stay in the port's input buffer
            // and are read by the next exchange.
            Thread.Sleep(100);
            serialPort1.Read(read, 0, read.Length);
            return read;
        }
        /// <summary>
        /// Record "03" frame of 17 bytes: the price block, ESC, four tare digits and ETX. Unlike
        /// the price-only frame, it has no ESC before ETX.
        /// </summary>
        private byte[] SendUnitPriceAndTareValue(string unitPrice, string tareValue)
        {
            byte[] tmp = new byte[17];
            byte[] read = new byte[4096];
            string tmpUnitPrice = unitPrice.PadLeft(6, '0');
            string tmpTareValue = tareValue.PadLeft(4, '0');
            tmp[0] = 0x04; tmp[1] = 0x02; tmp[2] = 0x30; tmp[3] = 0x33; tmp[4] = 0x1B;
            tmp[5] = Convert.ToByte(Convert.ToChar(tmpUnitPrice.Substring(0, 1)));
            tmp[6] = Convert.ToByte(Convert.ToChar(tmpUnitPrice.Substring(1, 1)));
            tmp[7] = Convert.ToByte(Convert.ToChar(tmpUnitPrice.Substring(2, 1)));
            tmp[8] = Convert.ToByte(Convert.ToChar(tmpUnitPrice.Substring(3, 1)));
            tmp[9] = Convert.ToByte(Convert.ToChar(tmpUnitPrice.Substring(4, 1)));
            tmp[10] = Convert.ToByte(Convert.ToChar(tmpUnitPrice.Substring(5, 1)));
            tmp[11] = 0x1B;
            tmp[12] = Convert.ToByte(Convert.ToChar(tmpTareValue.Substring(0, 1)));
            tmp[13] = Convert.ToByte(Convert.ToChar(tmpTareValue.Substring(1, 1)));
            tmp[14] = Convert.ToByte(Convert.ToChar(tmpTareValue.Substring(2, 1)));
            tmp[15] = Convert.ToByte(Convert.ToChar(tmpTareValue.Substring(3, 1)));
            tmp[16] = 0x03;
            serialPort1.Write(tmp, 0, tmp.Length);
            Thread.Sleep(100);
            serialPort1.Read(read, 0, read.Length);
            return read;
        }
        /// <summary>
        /// Record "04" frame of 26 bytes: price digits, ESC, 13 text characters, ETX.
        /// Convert.ToByte throws OverflowException for a char above U+00FF, so item names must stay
        /// within that range.
        /// </summary>
        private byte[] SendUnitPriceAndText(string unitPrice, string itemName)
        {
            byte[] tmp = new byte[26];
            string tmpUnitPrice = unitPrice.PadLeft(6, '0');
            string tmpItemname = itemName.PadLeft(13, ' ');
            byte[] read = new byte[4096];
            tmp[0] = 0x04; tmp[1] = 0x02; tmp[2] = 0x30; tmp[3] = 0x34; tmp[4] = 0x1B;
            tmp[5] = Convert.ToByte(Convert.ToChar(tmpUnitPrice.Substring(0, 1)));
            tmp[6] = Convert.ToByte(Convert.ToChar(tmpUnitPrice.Substring(1, 1)));
            tmp[7] = Convert.ToByte(Convert.ToChar(tmpUnitPrice.Substring(2, 1)));
            tmp[8] = Convert.ToByte(Convert.ToChar(tmpUnitPrice.Substring(3, 1)));
            tmp[9] = Convert.ToByte(Convert.ToChar(tmpUnitPrice.Substring(4, 1)));
            tmp[10] = Convert.ToByte(Convert.ToChar(tmpUnitPrice.Substring(5, 1)));
            tmp[11] = 0x1B;
            tmp[12] = Convert.ToByte(Convert.ToChar(tmpItemname.Substring(0, 1)));
            tmp[13] = Convert.ToByte(Convert.ToChar(tmpItemname.Substring(1, 1)));
            tmp[14] = Convert.ToByte(Convert.ToChar(tmpItemname.Substring(2, 1)));
            tmp[15] = Convert.ToByte(Convert.ToChar(tmpItemname.Substring(3, 1)));
            tmp[16] = Convert.ToByte(Convert.ToChar(tmpItemname.Substring(4, 1)));
            tmp[17] = Convert.ToByte(Convert.ToChar(tmpItemname.Substring(5, 1)));
            tmp[18] = Convert.ToByte(Convert.ToChar(tmpItemname.Substring(6, 1)));
            tmp[19] = Convert.ToByte(Convert.ToChar(tmpItemname.Substring(7, 1)));
            tmp[20] = Convert.ToByte(Convert.ToChar(tmpItemname.Substring(8, 1)));
            tmp[21] = Convert.ToByte(Convert.ToChar(tmpItemname.Substring(9, 1)));
            tmp[22] = Convert.ToByte(Convert.ToChar(tmpItemname.Substring(10, 1)));
            tmp[23] = Convert.ToByte(Convert.ToChar(tmpItemname.Substring(11, 1)));
            tmp[24] = Convert.ToByte(Convert.ToChar(tmpItemname.Substring(12, 1)));
            tmp[25] = 0x3;
            serialPort1.Write(tmp, 0, tmp.Length);
            Thread.Sleep(100);
            serialPort1.Read(read, 0, read.Length);
            return read;
        }
        /// <summary>
        /// Record "05" frame of 31 bytes: price, tare and text blocks separated by ESC and closed
        /// by ETX.
        /// </summary>
        private byte[] SendUnitPriceTareValueAndText(string unitPrice, string tareValue, string itemName)
        {
            byte[] tmp = new byte[31];
            string tmpUnitPrice = unitPrice.PadLeft(6, '0');
            string tmpTareValue = tareValue.PadLeft(4, '0');
            string tmpItemname = itemName.PadLeft(13, ' ');
            byte[] read = new byte[4096];
            tmp[0] = 0x04; tmp[1] = 0x02; tmp[2] = 0x30; tmp[3] = 0x35; tmp[4] = 0x1B;
            tmp[5] = Convert.ToByte(Convert.ToChar(tmpUnitPrice.Substring(0, 1)));
            tmp[6] = Convert.ToByte(Convert.ToChar(tmpUnitPrice.Substring(1, 1)));
            tmp[7] = Convert.ToByte(Convert.ToChar(tmpUnitPrice.Substring(2, 1)));
            tmp[8] = Convert.ToByte(Convert.ToChar(tmpUnitPrice.Substring(3, 1)));
            tmp[9] = Convert.ToByte(Convert.ToChar(tmpUnitPrice.Substring(4, 1)));
            tmp[10] = Convert.ToByte(Convert.ToChar(tmpUnitPrice.Substring(5, 1)));
            tmp[11] = 0x1B;
            tmp[12] = Convert.ToByte(Convert.ToChar(tmpTareValue.Substring(0, 1)));
            tmp[13] = Convert.ToByte(Convert.ToChar(tmpTareValue.Substring(1, 1)));
            tmp[14] = Convert.ToByte(Convert.ToChar(tmpTareValue.Substring(2, 1)));
            tmp[15] = Convert.ToByte(Convert.ToChar(tmpTareValue.Substring(3, 1)));
            tmp[16] = 0x1B;
            tmp[17] = Convert.ToByte(Convert.ToChar(tmpItemname.Substring(0, 1)));
            tmp[18] = Convert.ToByte(Convert.ToChar(tmpItemname.Substring(1, 1)));
            tmp[19] = Convert.ToByte(Convert.ToChar(tmpItemname.Substring(2, 1)));
            tmp[20] = Convert.ToByte(Convert.ToChar(tmpItemname.Substring(3, 1)));
            tmp[21] = Convert.ToByte(Convert.ToChar(tmpItemname.Substring(4, 1)));
            tmp[22] = Convert.ToByte(Convert.ToChar(tmpItemname.Substring(5, 1)));
            tmp[23] = Convert.ToByte(Convert.ToChar(tmpItemname.Substring(6, 1)));
            tmp[24] = Convert.ToByte(Convert.ToChar(tmpItemname.Substring(7, 1)));
            tmp[25] = Convert.ToByte(Convert.ToChar(tmpItemname.Substring(8, 1)));
            tmp[26] = Convert.ToByte(Convert.ToChar(tmpItemname.Substring(9, 1)));
            tmp[27] = Convert.ToByte(Convert.ToChar(tmpItemname.Substring(10, 1)));
            tmp[28] = Convert.ToByte(Convert.ToChar(tmpItemname.Substring(11, 1)));
            tmp[29] = Convert.ToByte(Convert.ToChar(tmpItemname.Substring(12, 1)));
            tmp[30] = 0x3;
            serialPort1.Write(tmp, 0, tmp.Length);

            Thread.Sleep(100);
            serialPort1.Read(read, 0, read.Length);
            return read;
        }
        /// <summary>
        /// Asks for the result with EOT then ENQ, and waits one second before reading, ten times
        /// the pause of the other exchanges.
        /// </summary>
        private byte[] RequestScaleData()
        {
            // 04H 05H: 0405
            byte[] tmp = new byte[2];
            byte[] read = new byte[4096];
            tmp[0] = 0x04; tmp[1] = 0x05;
            serialPort1.Write(tmp, 0, tmp.Length);
            Thread.Sleep(1000);
            serialPort1.Read(read, 0, read.Length);
            return read;
        }
        /// <summary>
        /// Status request as record "08"; Record08 is its only caller and reads the reply.
        /// </summary>
        private byte[] RequestScaleStatusInformationAfterReceiptOfNAKData()
        {
            //04h 02h 30h 38h 03h
            byte[] tmp = new byte[5];
            byte[] read = new byte[4096];
            tmp[0] = 0x04; tmp[1] = 0x02; tmp[2] = 0x30; tmp[3] = 0x38; tmp[4] = 0x03;
            serialPort1.Write(tmp, 0, tmp.Length);
            Thread.Sleep(100);
            serialPort1.Read(read, 0, read.Length);
            return read;
        }
        /// <summary>
        /// Record "20" frame with an ASCII '1' parameter; LogicVersionNumberOff differs only in
        /// byte 5.
        /// </summary>
        private byte[] LogicVersionNumberOn()
        {

            //04h 02h 32h 30h 1Bh 31h 03h 
            byte[] tmp = new byte[7];
            byte[] read = new byte[4096];
            tmp[0] = 0x04; tmp[1] = 0x02; tmp[2] = 0x32; tmp[3] = 0x30; tmp[4] = 0x1B; tmp[5] = 0x31; tmp[6] = 0x03;
            serialPort1.Write(tmp, 0, tmp.Length);
            Thread.Sleep(100);
            serialPort1.Read(read, 0, read.Length);
            return read;
        }
        private byte[] LogicVersionNumberOff()
        {

            //04h 02h 32h 30h 1Bh 30h 03h 
            byte[] tmp = new byte[7];
            byte[] read = new byte[4096];
            tmp[0] = 0x04; tmp[1] = 0x02; tmp[2] = 0x32; tmp[3] = 0x30; tmp[4] = 0x1B; tmp[5] = 0x30; tmp[6] = 0x03;
            serialPort1.Write(tmp, 0, tmp.Length);
            Thread.Sleep(100);
            serialPort1.Read(read, 0, read.Length);
            return read;
        }
        /// <summary>
        /// Record "10" frame carrying eight hex characters. The 32-character bit string is packed
        /// into four bytes and written as uppercase hex, with each character sent as its ASCII
        /// code: bits "00010010" give "12", sent as 0x31 0x32. A bit string shorter than 25
        /// characters yields fewer than eight hex characters, and the indexing throws
        /// IndexOutOfRangeException.
        /// </summary>
        private byte[] SendCheckSum(string checkSum)
        {
            string tmpString = BinaryStringToHexString(checkSum);
            byte[] tmp = new byte[14];
            byte[] read = new byte[4096];
            tmp[0] = 0x04; tmp[1] = 0x02; tmp[2] = 0x31; tmp[3] = 0x30; tmp[4] = 0x1B;
            tmp[5] = Convert.ToByte(tmpString[0]);
            tmp[6] = Convert.ToByte(tmpString[1]);
            tmp[7] = Convert.ToByte(tmpString[2]);
            tmp[8] = Convert.ToByte(tmpString[3]);
            tmp[9] = Convert.ToByte(tmpString[4]);
            tmp[10] = Convert.ToByte(tmpString[5]);
            tmp[11] = Convert.ToByte(tmpString[6]);
            tmp[12] = Convert.ToByte(tmpString[7]);
            tmp[13] = 0x03;
            serialPort1.Write(tmp, 0, tmp.Length);
            Thread.Sleep(100);
            serialPort1.Read(read, 0, read.Length);
            return read;
        }
        /// <summary>
        /// Decodes a record "09" status reply into text. Bytes 4 and 5 form the two-character code
        /// passed to GetStatusInfo, and any byte out of place gives the format message. The length
        /// check catches only an empty array; Record08 passes a 4096-byte buffer, so a short reply
        /// shows up as zero bytes instead.
        /// </summary>
        private string ReceiveStatusInformationAfterNak(byte[] receivedMessage)
        {
            if (receivedMessage.Length == 0)
                return "No responce form the scale";
            else
            {
                //02h 30h 39h 1Bh status status 03h  
                if (receivedMessage[0] == 0x02 && receivedMessage[1] == 0x30 && receivedMessage[2] == 0x39 && receivedMessage[3] == 0x1B && receivedMessage[6] == 0x03)
                {
                    string status = ((char)receivedMessage[4]).ToString() + ((char)receivedMessage[5]).ToString();
                    return GetStatusInfo(status);
                }
                else
                    return "Responce form the scale is in a incorrect format!";
            }
        }
        /// <summary>
        /// Maps the two status characters to text; any code not listed falls to the default
        /// message.
        /// </summary>
        private string GetStatusInfo(string status)
        {
            switch (status)
            {
                case "00": return "there is no error present";
                case "01": return "GENERAL error on scale";
                case "02": return "PARITY error, or more characters than permitted";
                case "10": return "incorrect record number detected";
                case "11": return "no valid unit price";
                case "12": return "no valid tare value received";
                case "13": return "no valid text received";
                case "20": return "scale still in motion (no equilibrium)";
                case "21": return "no motion since last weighing operation";
                case "22": return "price calculation not yet available";
                case "30": return "scale in MIN range";
                case "31": return "scale in underload range or negative weight display";
                case "32": return "scale in overload range";
                default: return "Status Info not found";
            }
        }
        /// <summary>
        /// Sends the price record and follows the scale's replies until a value or -1 comes back or
        /// an exception is thrown. The quantity argument carries the padded price digits. Which of
        /// tareValue and itemName are null selects the frame, and a null quantity throws. ACK moves
        /// on to ENQ to fetch the value. In an STX "11" reply, status '1' also goes to ENQ, and
        /// status '2' hands the two hex digits to CheckSum, which carries on with the same three
        /// arguments.
        /// </summary>
        private decimal Record01(string quantity, string tareValue, string itemName)
        {
            if (!serialPort1.IsOpen)
                throw (new Exception("The Serial Communication is lost!"));

            byte[] receive = new byte[4096];
            if (quantity != null && tareValue != null && itemName != null)
            {
                receive = SendUnitPriceTareValueAndText(quantity, tareValue, itemName);
            }
            else if (quantity != null && tareValue == null && itemName == null)
                receive = SendUnitPrice(quantity);
            else if (quantity != null && tareValue != null && itemName == null)
                receive = SendUnitPriceAndTareValue(quantity, tareValue);
            else if (quantity != null && tareValue == null && itemName != null)
                receive = SendUnitPriceAndText(quantity, itemName);
            else
                throw (new Exception("This function not receive expected parameters!"));
            // Each branch either ends the exchange or passes the same arguments on, so repeated
            // resend requests from the scale lead to repeated sends.
            switch (receive[0])
            {
                case 0x06: return ENQ(quantity, tareValue, itemName);
                case 0x15: Record08(); return -1;
                case 0x02:
                    //Correct answer
                    if ((((char)receive[1]).ToString() + ((char)receive[2]).ToString()) == "11")
                    {
                        if (((char)receive[4]).ToString() == "0")
                        {
                            //Check sum is not in order

                            throw (new Exception("The Check Sum not in order!"));
                        }
                        else if (((char)receive[4]).ToString() == "1")
                        {
                            //Bcc sum okay

                            return ENQ(quantity, tareValue, itemName);

                        }
                        else if (((char)receive[4]).ToString() == "2")
                        {
                            //Prefix and suffix of adaption per Z random number protocol

                            string sPrefix = ((char)receive[5]).ToString();
                            string sSuffix = ((char)receive[6]).ToString();

                            return CheckSum((sPrefix + sSuffix), quantity, tareValue, itemName);
                        }
                        else
                        {
                            //Received answer is unknown
                            throw (new Exception("Received answer is unknown!"));
                        }
                    }
                    else
                    {
                        throw (new Exception("Received answer is unknown!"));
                    }
                default:
                    //Received answer is unknown
                    throw (new Exception("Received answer is unknown!"));
            }
        }
        /// <summary>
        /// Polls for the weighing result. An STX reply with record "02" carries five ASCII digits
        /// in bytes 6 to 10: "01250" parses to 1250, which ReceiveQuantity turns into 1.25. A
        /// record "11" reply with status '1' restarts from Record01 and resends the price, and
        /// status '2' goes through CheckSum. A NAK runs Record08 and returns -1.
        /// </summary>
        private decimal ENQ(string quantity, string tareValue, string itemName)
        {
            if (!serialPort1.IsOpen)
                throw (new Exception("The Serial Communication is lost!"));

            byte[] receive;

            receive = RequestScaleData();

            switch (receive[0])
            {
                case 0x02:
                    //Correct answer
                    if ((((char)receive[1]).ToString() + ((char)receive[2]).ToString()) == "11")
                    {
                        if (((char)receive[4]).ToString() == "0")
                        {
                            //Check sum is not in order

                            throw (new Exception("The Check Sum not in order!"));
                        }
                        else if (((char)receive[4]).ToString() == "1")
                        {
                            //Bcc sum okay

                            return Record01(quantity, tareValue, itemName);

                        }
                        else if (((char)receive[4]).ToString() == "2")
                        {
                            //Prefix and suffix of adaption per Z random number protocol

                            string sPrefix = ((char)receive[5]).ToString();
                            string sSuffix = ((char)receive[6]).ToString();

                            return CheckSum((sPrefix + sSuffix), quantity, tareValue, itemName);
                        }
                        else
                        {
                            //Received answer is unknown
                            throw (new Exception("Received answer is unknown!"));
                        }
                    }
                    else if ((((char)receive[1]).ToString() + ((char)receive[2]).ToString()) == "02")
                    {
                        // The five characters are parsed with the current culture's number rules,
                        // so a letter among them throws FormatException.
                        return Convert.ToDecimal(((char)receive[6]).ToString() + ((char)receive[7]).ToString() + ((char)receive[8]).ToString() + ((char)receive[9]).ToString() + ((char)receive[10]).ToString());
                    }
                    else
                    {
                        //Received answer is unknown
                        throw (new Exception("Received answer is unknown!"));
                    }


                case 0x15:
                    //04h 02h 30h 38h 03h 
                    Record08();
                    return -1;

                default:
                    //Received answer is unknown
                    throw (new Exception("Received answer is unknown!"));
            }
        }

        /// <summary>
        /// Fetches status after a NAK. A record "11" reply asks for the checksum: bytes 5 and 6
        /// give the rotation counts, the checksum is sent with its reply ignored, and the status
        /// request repeats by recursion. A record "09" reply always ends in an exception, even for
        /// status "00". Any other STX record returns quietly, a NAK repeats the request, and an
        /// unknown first byte throws. A closed port returns without sending, where the other
        /// methods throw.
        /// </summary>
        private void Record08()
        {
            if (!serialPort1.IsOpen)
                return;

            byte[] receive;

            receive = RequestScaleStatusInformationAfterReceiptOfNAKData();

            switch (receive[0])
            {
                case 0x02:
                    //Correct answer
                    if ((((char)receive[1]).ToString() + ((char)receive[2]).ToString()) == "11")
                    {
                        string SendSequenceOne = ((char)receive[5]).ToString();
                        string SendSequenceTwo = ((char)receive[6]).ToString();
                        // Each count is one hex digit, 0 to 15, so a 16-character half rotates by
                        // at most 15; a character that isn't hex throws FormatException.
                        int left = int.Parse(SendSequenceOne, System.Globalization.NumberStyles.HexNumber);
                        int right = int.Parse(SendSequenceTwo, System.Globalization.NumberStyles.HexNumber);

                        int[] calculateCheck = CalculateCheckSum();
                        string tmpString = "";
                        for (int i = 0; i < calculateCheck.Length; i++)
                        {
                            tmpString += calculateCheck[i].ToString();
                        }

                        string lString = tmpString.Substring(0, 16);
                        string rString = tmpString.Substring(16, 16);

                        SendCheckSum(rotateLeft(lString, left) + rotateRight(rString, right));

                        Record08();

                    }
                    else if ((((char)receive[1]).ToString() + ((char)receive[2]).ToString()) == "09")
                    {
                        // The message is the decoded status text: status "20", for example, gives
                        // "scale still in motion (no equilibrium)".
                        throw (new Exception(ReceiveStatusInformationAfterNak(receive)));
                    }
                    break;

                case 0x15:
                    //04h 02h 30h 38h 03h 
                    Record08();
                    break;
                default:
                    //Received answer is unknown
                    throw (new Exception("Received answer is unknown!"));
            }
        }
        /// <summary>
        /// Answers a checksum request. randomZ holds two hex digits: the first rotates the left 16
        /// bits of the checksum leftward, and the second rotates the right 16 bits rightward. With
        /// "1F", left is 1 and right is 15. After sending, replies are routed as in Record01,
        /// except that status '1' resends the price through Record01 instead of going to ENQ.
        /// </summary>
        private decimal CheckSum(string randomZ, string quantity, string tareValue, string itemName)
        {
            if (!serialPort1.IsOpen)
                throw (new Exception("The Serial Communication is lost!"));

            // randomZ needs at least two characters, or Substring throws
            // ArgumentOutOfRangeException.
            int left = int.Parse(randomZ.Substring(0, 1), System.Globalization.NumberStyles.HexNumber);
            int right = int.Parse(randomZ.Substring(1, 1), System.Globalization.NumberStyles.HexNumber);

            int[] calculateCheck = CalculateCheckSum();
            string tmpString = "";
            for (int i = 0; i < calculateCheck.Length; i++)
            {
                tmpString += calculateCheck[i].ToString();
            }

            // Only the first 32 characters are used, so CalculateCheckSum must yield at least 32
            // coefficients or Substring throws. Rotation example: "1000000000000000" rotated left
            // by 1 becomes "0000000000000001", and that string rotated right by 1 returns to the
            // first.
            string lString = tmpString.Substring(0, 16);
            string rString = tmpString.Substring(16, 16);


            byte[] receive = SendCheckSum(rotateLeft(lString, left) + rotateRight(rString, right));
            // Only VersionNumberOn and VersionNumberOff pass a null quantity; for them the
            // checksum reply is dropped and 0 is returned.
            if (quantity == null)
                return 0;

            switch (receive[0])
            {
                case 0x06: return ENQ(quantity, tareValue, itemName);
                case 0x15: Record08(); return -1;
                case 0x02:
                    //Correct answer
                    if ((((char)receive[1]).ToString() + ((char)receive[2]).ToString()) == "11")
                    {
                        if (((char)receive[4]).ToString() == "0")
                        {
                            //Check sum is not in order

                            throw (new Exception("The Check Sum not in order!"));
                        }
                        else if (((char)receive[4]).ToString() == "1")
                        {
                            //Bcc sum okay

                            return Record01(quantity, tareValue, itemName);

                        }
                        else if (((char)receive[4]).ToString() == "2")
                        {
                            //Prefix and suffix of adaption per Z random number protocol

                            string sPrefix = ((char)receive[5]).ToString();
                            string sSuffix = ((char)receive[6]).ToString();

                            return CheckSum((sPrefix + sSuffix), quantity, tareValue, itemName);
                        }
                        else
                        {
                            //Received answer is unknown
                            throw (new Exception("Received answer is unknown!"));
                        }
                    }
                    else
                    {
                        throw (new Exception("Received answer is unknown!"));
                    }
                default:
                    //Received answer is unknown
                    throw (new Exception("Received answer is unknown!"));
            }
        }
        /// <summary>
        /// The message polynomial (coefficients highest degree first, so x^16) is multiplied by p3.
        /// The remainder after division by sdpP2 is then added back, and the result's coefficients
        /// are returned one per bit as 0 or 1.
        /// </summary>
        private int[] CalculateCheckSum()
        {
            // Takes no input, so every call builds the same polynomials from these fixed
            // coefficient arrays; the variation between requests comes only from the rotation
            // counts the callers apply.
            GF2nPolynomial p3 = new GF2nPolynomial(GF2n.DATA_MATRIX_FIELD, new int[] { 1, 1, 1, 0, 1, 0, 1, 0, 0, 1, 1, 0, 0, 0, 0, 0 });
            GF2n g = GF2n.DATA_MATRIX_FIELD;

            //message polynomial 1x^0;
            int[] messageCoefficients = new int[17];
            // Only the first (highest) of the 17 coefficients is set, so firstMul is p3 shifted by 16.
            messageCoefficients[0] = 1;
            GF2nPolynomial sdpP1 = new GF2nPolynomial(g, messageCoefficients);

            //First mulitplication
            GF2nPolynomial firstMul = p3.Multiply(sdpP1);

            GF2nPolynomial sdpP2 = new GF2nPolynomial(GF2n.DATA_MATRIX_FIELD, new int[] { 1, 1, 0, 0, 0, 0, 1, 1, 0, 1, 0, 1, 0, 0, 0, 1, 1 });

            //Computing parity bits
            GF2nPolynomial[] divide = firstMul.Divide(sdpP2);

            //Final sequence polynomial sequence
            GF2nPolynomial result = firstMul.AddOrSubtract(divide[1]);

            int[] tmp = new int[result.GetCoefficients().Length];

            for (int i = 0; i < result.GetCoefficients().Length; i++)
            {
                tmp[i] = result.GetCoefficients()[i];
            }
            return tmp;
        }

        /// <summary>
        /// Converts hex text to binary digits through a 32-bit integer. Leading zeros are dropped,
        /// so "0F" gives "1111" rather than "00001111", and more than eight hex digits throw
        /// OverflowException.
        /// </summary>
        private string hex2binary(string hexvalue)
        {
            string binaryval = "";
            binaryval = Convert.ToString(Convert.ToInt32(hexvalue, 16), 2);
            return binaryval;
        }
        /// <summary>
        /// Turns a string of '0' and '1' into uppercase hex, two characters per eight bits. Input
        /// whose length isn't a multiple of 8 is padded on the left: "101010101010" becomes
        /// "0000101010101010" and then "0AAA". Any character other than '0' or '1' makes
        /// Convert.ToByte throw FormatException.
        /// </summary>
        private static string BinaryStringToHexString(string binary)
        {
            StringBuilder result = new StringBuilder(binary.Length / 8 + 1);
    
            int mod4Len = binary.Length % 8;
            if (mod4Len != 0)
            {
                // pad to length multiple of 8
                binary = binary.PadLeft(((binary.Length / 8) + 1) * 8, '0');
            }
    
            for (int i = 0; i < binary.Length; i += 8)
            {
                string eightBits = binary.Substring(i, 8);
                result.AppendFormat("{0:X2}", Convert.ToByte(eightBits, 2));
            }
    
            return result.ToString();
        }
        /// <summary>
        /// Moves the first len characters to the end: "abcd" with len 1 gives "bcda". A len of 0
        /// returns s unchanged, because Right then returns the whole string; a len above s.Length
        /// throws from Substring.
        /// </summary>
        private string rotateLeft(string s, int len)
        {
            return Right(s, (s.Length - len)) + s.Substring(0, len);
        }
        /// <summary>
        /// Moves the last len characters to the front: "abcd" with len 1 gives "dabc". A len of 0
        /// yields "" plus the whole string.
        /// </summary>
        private string rotateRight(string s, int len)
        {
            return Right(s, len) + s.Substring(0, s.Length - len);
        }
        /// <summary>
        /// Returns at most len leading characters. Null passes through, a zero len or an empty
        /// string gives "", and a negative len throws from Substring.
        /// </summary>
        private string Left(string s, int len)
        {
            if (s == null) return s;
            if (len == 0 || s.Length == 0)
            {
                return "";
            }
            if (s.Length <= len)
            {
                return s;
            }
            return s.Substring(0, len);
        }
        /// <summary>
        /// Mirror of Left for trailing characters. When len is at least the length, the whole
        /// string is returned, which rotateLeft relies on for a rotation of 0.
        /// </summary>
        private string Right(string s, int len)
        {
            if (s == null) return s;
            if (len == 0 || s.Length == 0)
            {
                return "";
            }
            if (s.Length <= len)
            {
                return s;
            }
            return s.Substring(s.Length - len);
        }
    }
}
