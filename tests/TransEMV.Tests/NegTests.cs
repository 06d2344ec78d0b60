/*
 * Runs TransEMVDLL.StartBatch against the local HostServer, which serves blacklist.txt. After each
 * run the tests check three things: the card hashes in NEG.bin of the working directory, the
 * blacklist generation saved in JENR, and how often the host log shows each 1600 sub-message. Each
 * line of blacklist.txt holds a generation number and a card, with + to add it or - to remove it.
 * TestSite sets SizeOfNegBlock to 2, so the cards travel in blocks of two.
 */
using System.Collections.Generic;
using System.Linq;
using BLL;
using Model;
using TransStructures;
using Xunit;

namespace TransEMV.Tests
{
    /// <summary>The blacklist (1600) into NEG.bin through TransEMVDLL against the host's stand-in.</summary>
    public class NegTests
    {
        /// <summary>
        /// Sorted so the comparison with NegCards, which sorts too, does not depend on the order
        /// NEG.bin holds the cards in.
        /// </summary>
        static List<string> Hashes(params string[] cards)
        {
            return cards.Select(TestSite.Hash).OrderBy(h => h).ToList();
        }

        /// <summary>
        /// Reads JENR.txt again on every call, so it shows what the last StartBatch wrote; the
        /// error text is dropped.
        /// </summary>
        static JENRInfo Jenr(string wd)
        {
            string err = "";
            return new JENR().GetJENRInfo(ref err, wd);
        }

        [Fact]
        public void FullListThenAdditionsAndRemovals()
        {
            using (TestSite site = new TestSite())
            {
                // Generation 1 adds three cards, so the first session fills NEG.bin with them and
                // saves generation 1.
                site.HostFile("blacklist.txt", "1 +4580000000000011\n1 +4580000000000022\n1 +4580000000000033\n");
                StartBatchOut sbo;
                Assert.Equal(0, new TransEMVDLL(site.Wd).StartBatch(out sbo));
                Assert.Equal(Hashes("4580000000000011", "4580000000000022", "4580000000000033"), TestSite.NegCards(site.Wd));
                Assert.Equal(1, Jenr(site.Wd).BlackListGen);
                Assert.Contains("התקבל דור 1", sbo.TransactionsReport);

                // Generation 1 stays and generation 2 adds 44 and 55 and removes 22, which leaves
                // 11, 33, 44 and 55.
                site.HostFile("blacklist.txt", "1 +4580000000000011\n1 +4580000000000022\n1 +4580000000000033\n"
                    + "2 +4580000000000044\n2 +4580000000000055\n2 -4580000000000022\n");
                Assert.Equal(0, new TransEMVDLL(site.Wd).StartBatch(out sbo));
                Assert.Equal(Hashes("4580000000000011", "4580000000000033", "4580000000000044", "4580000000000055"), TestSite.NegCards(site.Wd));
                Assert.Equal(2, Jenr(site.Wd).BlackListGen);
                Assert.Equal(1, site.HostLogCount("SEND 1600/1602"));
                Assert.Equal(1, site.HostLogCount("SEND 1600/1603"));

                // A third session with no newer generation keeps generation 2 and the same four
                // cards.
                Assert.Equal(0, new TransEMVDLL(site.Wd).StartBatch(out sbo));
                Assert.Equal(2, Jenr(site.Wd).BlackListGen);
                Assert.Equal(4, TestSite.NegCards(site.Wd).Count);
            }
        }

        [Fact]
        public void ListCutOffMidwayIsResumedNextSession()
        {
            using (TestSite site = new TestSite())
            {
                string[] cards = { "4580000000000011", "4580000000000022", "4580000000000033", "4580000000000044", "4580000000000055" };
                // Five additions in generation 3 make three blocks of two cards.
                site.HostFile("blacklist.txt", string.Concat(cards.Select(c => "3 +" + c + "\n")));
                site.HostFile("dropneg.txt", "2");
                StartBatchOut sbo;
                // With dropneg.txt set to 2 the session ends in TransCommFail. NegRestartCode is
                // left at BlackList and no NEG.bin is written.
                Assert.Equal((int)TransReturnCode.TransCommFail, new TransEMVDLL(site.Wd).StartBatch(out sbo));
                Assert.Equal((int)NegRestartCode.BlackList, Jenr(site.Wd).NegRestartCode);
                Assert.False(System.IO.File.Exists(site.Wd + "NEG.bin"));

                // The next session completes the list: all five cards, generation 3, and
                // NegRestartCode back at Reset.
                Assert.Equal(0, new TransEMVDLL(site.Wd).StartBatch(out sbo));
                Assert.Equal(Hashes(cards), TestSite.NegCards(site.Wd));
                Assert.Equal(3, Jenr(site.Wd).BlackListGen);
                Assert.Equal((int)NegRestartCode.Reset, Jenr(site.Wd).NegRestartCode);
                // Blocks of two: 2 before the cut, then only the third one again.
                Assert.Equal(3, site.HostLogCount("SEND 1600/1604"));
            }
        }
    }
}
