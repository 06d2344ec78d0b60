/*
 * Tests single building blocks without a host session. A message is turned into wire bytes and
 * parsed back through TransHdr. The START, JENR and Data XML files are written and read back. A
 * file encrypted by SecurityUtility is read through two readers. A base64 transaction record is
 * converted to ISO fields and back with the PAN masked. NEG.bin is filtered against a removals
 * file. Each file test uses its own GUID-named temp folder and deletes it in finally.
 */
using System;
using System.IO;
using System.Text;
using BLL;
using EmvTran;
using Model;
using ModelInsideData;
using PRUtility;
using TransDAL;
using TransStructures;
using Xunit;

namespace TransEMV.Tests
{
    /// <summary>The rules the jobs rest on: framing, the terminal's files, encryption, records, blacklist.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Builds the wire bytes as the header text in UTF-8 followed by the raw BufData. It
        /// decodes them as iso-8859-8 in two steps: first the fixed-length header, whose BodyLength
        /// must equal the bytes after it, then the body. The full buffer and the header length are
        /// passed as well, and the returned message's BufData is compared with the sent one.
        /// </summary>
        static TransEMVMsg SendAndRead(TransEMVMsg msg)
        {
            // Written as TCPConnection.SendRequest writes it, read back as it reads a reply.
            byte[] head = Encoding.UTF8.GetBytes(msg.ToString());
            byte[] wire = new byte[head.Length + (msg.BufData == null ? 0 : msg.BufData.Length)];
            head.CopyTo(wire, 0);
            if (msg.BufData != null)
                msg.BufData.CopyTo(wire, head.Length);
            Encoding enc = Encoding.GetEncoding("iso-8859-8");
            string s = enc.GetString(wire, 0, TransHdr.GetLength());
            Assert.True(TransHdr.IsMatch(s));
            TransHdr hdr = new TransHdr(s);
            Assert.Equal(wire.Length - TransHdr.GetLength(), hdr.BodyLength);
            return new TransEMVMsg(hdr, enc.GetString(wire, TransHdr.GetLength(), hdr.BodyLength), wire, TransHdr.GetLength());
        }

        [Fact]
        public void MessageReadsBackAsSent()
        {
            // A 1400 message with app code 1403 and two totals, code "00" for 1500 and code "20"
            // for 300.
            TransactionCheckingMsg check = new TransactionCheckingMsg((int)MsgCode.TransactionCheckingMsg_1400, (int)AppMsgID.AmountsCheck_1403);
            check.SetTotalTransSum("00", "000000001500");
            check.SetTotalTransSum("20", "000000000300");
            check.Header.MessageID = 17;
            TransEMVMsg got = SendAndRead(check);
            Assert.Equal(1400, got.Header.MessageCode);
            Assert.Equal(17, got.Header.MessageID);
            Assert.Equal(1403, got.HeaderBody.AppMsgId);
            // Data starts with the count of totals, 2, as eight digits. Then each amount follows
            // as 14 digits, 1500 and then 300; the codes "00" and "20" are not part of Data.
            Assert.Equal("00000002" + "00000000001500" + "00000000000300", got.Data);
            Assert.Equal(check.BufData, got.BufData);

            // A reply-shaped message that sets the reply and error fields. Its BufData holds 0xE0
            // and 0xFF, so the check shows that body bytes above 0x7F come back unchanged.
            TransEMVMsg reply = new TransEMVMsg((int)MsgCode.ConnectionReq_2000, 5);
            reply.Header.ReplyID = 17;
            reply.Header.Error = "000001";
            reply.HeaderBody.AppMsgId = 2000;
            reply.HeaderBody.MsgSeq = 3;
            reply.HeaderBody.Reason = 3;
            reply.HeaderBody.FieldInErr = 2;
            reply.BufData = new byte[] { 0, 0xE0, 0xFF, 65 };
            got = SendAndRead(reply);
            Assert.Equal(17, got.Header.ReplyID);
            Assert.Equal("000001", got.Header.Error);
            Assert.Equal(3, got.HeaderBody.MsgSeq);
            Assert.Equal(3, got.HeaderBody.Reason);
            Assert.Equal(2, got.HeaderBody.FieldInErr);
            Assert.Equal(reply.BufData, got.BufData);
            // AppCode in MsgDtl follows from the AppMsgId of 2000 set on HeaderBody.
            Assert.Equal(AppMsgID.ConnectionReq_2000, got.MsgDtl.AppCode);
        }

        [Fact]
        public void TerminalFilesRoundTripAndMissingOnesReadEmpty()
        {
            // The trailing slash matters because every path is built by appending a file name to
            // wd.
            string wd = Path.Combine(Path.GetTempPath(), "transemv-" + Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(wd);
            try
            {
                string err = "";
                // With no START.txt the reader returns null and puts a message in err.
                Assert.Null(new Start().GetStartInfo(ref err, wd));
                Assert.NotEqual("", err);
                // START.txt is plain XML from XmlSerializer over StartInfo, so the test writes it
                // directly.
                using (StreamWriter w = new StreamWriter(wd + "START.txt"))
                    new System.Xml.Serialization.XmlSerializer(typeof(StartInfo)).Serialize(w, new StartInfo { RetailerNumber = 1234567001,
                        Address = "127.0.0.1", TcpipPort = 9100, ConnectByType = ConnectType.SSL, SizeOfNegBlock = "50", PrintOnScreen = true });
                err = "";
                StartInfo start = new Start().GetStartInfo(ref err, wd);
                Assert.Equal("", err);
                Assert.Equal("1234567001", start.RetailerNumber_s);
                Assert.Equal(ConnectType.SSL, start.ConnectByType);
                // SizeOfNegBlock is stored as the text "50", and GetNegBlockValue parses it to 50.
                Assert.Equal(50, start.GetNegBlockValue());
                Assert.True(start.PrintOnScreen);

                err = "";
                // JENR and Data files that are missing read as default objects with err left
                // empty: Retailer 0 and FileNumber 0.
                JENRInfo jenr = new JENR().GetJENRInfo(ref err, wd);
                DataInfo data = new BLL.Data().GetDataInfo(ref err, wd);
                Assert.Equal("", err);
                Assert.Equal(0, jenr.Retailer);
                Assert.Equal(0, data.FileNumber);

                jenr.Retailer = 1234567001;
                jenr.BlackListGen = 4;
                // repeatTkefimManpik has eight entries, and index 7, the last, must survive the
                // round trip.
                jenr.repeatTkefimManpik[7].TkefimFutureManpik = new DateTime(2027, 1, 2);
                // Takes FileNumber from 0 to 1, as the reload confirms.
                data.IncrementFileNumber();
                data.LastTransmitBlock = new DateTime(2026, 12, 1, 10, 20, 30);
                Assert.True(new JENR().WriteChangesToJENRInfo(jenr, out err, wd));
                Assert.True(new BLL.Data().WriteChangesToDataInfo(data, out err, wd));

                JENRInfo jenr2 = new JENR().GetJENRInfo(ref err, wd);
                DataInfo data2 = new BLL.Data().GetDataInfo(ref err, wd);
                Assert.Equal(1234567001, jenr2.Retailer);
                Assert.Equal(4, jenr2.BlackListGen);
                Assert.Equal(8, jenr2.repeatTkefimManpik.Length);
                Assert.Equal(new DateTime(2027, 1, 2), jenr2.repeatTkefimManpik[7].TkefimFutureManpik);
                Assert.Equal(1, data2.FileNumber);
                Assert.Equal(data.LastTransmitBlock, data2.LastTransmitBlock);
            }
            finally
            {
                Directory.Delete(wd, true);
            }
        }

        [Fact]
        public void EncryptedFileReadsBackThroughItsReader()
        {
            string wd = Path.Combine(Path.GetTempPath(), "transemv-" + Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(wd);
            try
            {
                string xml = "<ParammClalimInfo><Version>7</Version><num_of_neg_records>3</num_of_neg_records></ParammClalimInfo>";
                File.WriteAllText(wd + "ParammClalim.txt", xml);
                string err = "";
                // After EncryptAshEMVFile with mode 1 the file no longer contains the XML text.
                Assert.True(SecurityUtility.EncryptAshEMVFile(wd + "ParammClalim.txt", ref err, 1));
                Assert.DoesNotContain("Version", File.ReadAllText(wd + "ParammClalim.txt"));

                // Both GetParammClalim and Utils.FileRead read the encrypted file back: the first
                // yields num_of_neg_records 3, the second the exact plain XML.
                ParammClalimInfo p = new ParammClalim().GetParammClalim(ref err, wd);
                Assert.Equal(3, p.num_of_neg_records);
                string text = "";
                Assert.True(Utils.Utils.FileRead(wd + "ParammClalim.txt", ref text));
                Assert.Equal(xml, text);
            }
            finally
            {
                Directory.Delete(wd, true);
            }
        }

        [Fact]
        public void TranRecordConvertsAndMaskedBackupConvertsAgain()
        {
            clsTran tran = new clsTran();
            clsISO iso = new clsISO();
            byte[] data = null;
            // Record layout from TestSite.Record: 23-character UID, "0200", PAN padded to 19, a
            // two-character type, the amount as 12 digits, track 2 padded to 37, then "376" and
            // "01".
            string rec = TestSite.Record("UID-1", "4580123456789012", "20", 1234);
            // Returns 0, gives the decoded bytes in data and fills iso with the PAN masked to its
            // first six and last four digits.
            Assert.Equal(0, tran.convertTranRecord(rec, ref data, ref iso));
            Assert.Equal(Convert.FromBase64String(rec), data);
            Assert.Equal("458012******9012", iso.pan_02.value.Trim());
            Assert.Equal("20", iso.tranType_03.value);
            Assert.Equal(1234, long.Parse(iso.transAmount_04.value));

            // As SendTransactions writes the masked backup.
            iso.pan_02.value = iso.pan_02.value.Replace('*', '9');
            iso.track2Data_35.value = iso.track2Data_35.value.Replace('*', '9');
            string backup = "";
            Assert.Equal(0, tran.convertFromIso(iso, ref backup));
            clsISO iso2 = new clsISO();
            Assert.Equal(0, tran.convertTranRecord(backup, ref data, ref iso2));
            Assert.Equal("458012******9012", iso2.pan_02.value.Trim());
            Assert.Equal(iso.transAmount_04.value, iso2.transAmount_04.value);

            // Decodes the record, puts X into the 12-digit amount ("000000001234" to
            // "0000000012X4") and encodes it again. The conversion returns a negative value, as it
            // does for text that is not base64.
            string bad = Convert.ToBase64String(Encoding.ASCII.GetBytes(Encoding.ASCII.GetString(Convert.FromBase64String(rec)).Replace("000000001234", "0000000012X4")));
            Assert.True(tran.convertTranRecord(bad, ref data, ref iso) < 0);
            Assert.True(tran.convertTranRecord("not base64!", ref data, ref iso) < 0);
        }

        /// <summary>
        /// The card padded with F to 20 characters plus "00". For example, "4580000000000001"
        /// becomes "4580000000000001FFFF00".
        /// </summary>
        static string HexRecord(string card)
        {
            return card.PadRight(20, 'F') + "00";
        }

        [Fact]
        public void HashNegFileRemovesOnlyTheListedCards()
        {
            string dir = Path.Combine(Path.GetTempPath(), "transemv-" + Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(dir);
            try
            {
                // NEG.bin holds cards 1, 2 and 3 and is then encrypted; 1602.bin holds 2 and 9 and
                // stays plain. Both open through HashNegFile.
                File.WriteAllBytes(dir + "NEG.bin", HashNegFile.ConvertToHashData(HexRecord("4580000000000001") + HexRecord("4580000000000002") + HexRecord("4580000000000003")));
                string err = "";
                SecurityUtility.EncryptAshEMVFile(dir + "NEG.bin", ref err, 1);
                File.WriteAllBytes(dir + "1602.bin", HashNegFile.ConvertToHashData(HexRecord("4580000000000002") + HexRecord("4580000000000009")));

                HashNegFile neg = new HashNegFile(dir + "NEG.bin");
                HashNegFile removals = new HashNegFile(dir + "1602.bin");
                neg.OpenFile(false, FileAccess.Read);
                removals.OpenFile(false, FileAccess.Read);
                // ReadRecords loads every removal into negRecs. FindNegCardAndRemove returns true
                // on a match and takes that entry out, so each removal matches at most once.
                removals.ReadRecords();
                var kept = new System.Collections.Generic.List<string>();
                for (NegHashInfo r = neg.ReadNextRecord(); r != null; r = neg.ReadNextRecord())
                    if (!removals.FindNegCardAndRemove(r.CardNumber))
                        kept.Add(r.CardNumber);
                neg.CloseFile();
                removals.CloseFile();

                // Card 2 is in both files, so it leaves kept and negRecs. Card 9 is not in NEG.bin
                // and is the only entry left. kept keeps NEG.bin's order.
                Assert.Equal(new[] { TestSite.Hash("4580000000000001"), TestSite.Hash("4580000000000003") }, kept);
                Assert.Single(removals.negRecs);
                Assert.Equal(TestSite.Hash("4580000000000009"), removals.negRecs[0].CardNumber);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
