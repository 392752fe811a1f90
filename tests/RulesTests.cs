/*
 * Tests the parsing and judging rules without opening any window. Covered are information-element
 * parsing of security, width, generation, load and roaming, and channel overlap between networks.
 * Also covered are maker lookup, adapter lookup, ping statistics, the speed-test error path and
 * the grading in Check.Evaluate. Small builders assemble raw element bytes, networks and
 * measurement data, so each case states only what it varies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using Xunit;

namespace MesureWifi.Tests
{
    public class RulesTests
    {
        /// <summary>
        /// Builds one element as its id, then the data length, then the data, each value cut to a
        /// byte.
        /// </summary>
        static byte[] Ie(int id, params int[] d) { return new[] { (byte)id, (byte)d.Length }.Concat(d.Select(x => (byte)x)).ToArray(); }
        /// <summary>
        /// Puts a fixed header, a count of the akms values and one four-byte entry per value into
        /// element 48; only the last byte of each entry varies.
        /// </summary>
        static byte[] Rsn(params int[] akms) { return Ie(48, new[] { 1, 0, 0, 15, 172, 4, 1, 0, 0, 15, 172, 4, akms.Length, 0 }.Concat(akms.SelectMany(a => new[] { 0, 15, 172, a })).ToArray()); }
        /// <summary>
        /// Concatenates the elements and parses them with the flag true and the last argument 0.
        /// </summary>
        static IeInfo Parse(params byte[][] ies) { return IeInfo.Parse(ies.SelectMany(x => x).ToArray(), true, 0); }

        static Net Bss(string ssid, int freqKHz, params byte[][] ies)
        {
            // The BSSID ends with the frequency in MHz modulo 100, e.g. 2412000 kHz gives
            // 00:07:cb:00:00:12, so the networks built here get distinct BSSIDs even with the same
            // SSID.
            return Net.From(new BssEntry { Ssid = ssid, Bssid = "00:07:cb:00:00:" + freqKHz / 1000 % 100, FreqKHz = freqKHz, Info = Parse(ies) });
        }

        [Fact]
        public void IeInfo_NamesEachSecurityKind()
        {
            // The cases are element 48 with the listed values, a vendor element 221, and no
            // element at all. With the flag true and nothing to read, the result is WEP; with the
            // flag false it is Ouvert.
            Assert.Equal(new[] { "WPA2", "WPA3", "WPA2/WPA3", "WPA entreprise", "OWE", "WPA", "WEP" },
                new[] { Rsn(2), Rsn(8), Rsn(2, 8), Rsn(1), Rsn(18), Ie(221, 0, 0x50, 0xf2, 1, 1, 0), new byte[0] }.Select(b => Parse(b).Security));
            Assert.Equal("Ouvert", IeInfo.Parse(new byte[0], false, 0).Security);
        }

        [Fact]
        public void IeInfo_ReadsWidthAndGeneration()
        {
            // Each case pairs its elements with the width and generation expected below. The last
            // case has no elements, so only its third argument gives Wi-Fi 5 at 20 MHz.
            var cases = new[]
            {
                Parse(Ie(45, 0), Ie(61, 6, 0)), Parse(Ie(45, 0), Ie(61, 36, 5)), Parse(Ie(191, 0), Ie(192, 1, 42, 0)), Parse(Ie(191, 0), Ie(192, 1, 42, 50)),
                Parse(Ie(255, 35), Ie(255, 36, 0, 0, 2, 0, 0, 0, 37, 3, 39, 47, 6)), Parse(Ie(255, 108), Ie(255, 106, 1, 0, 0, 0, 0, 4, 47, 31)),
                IeInfo.Parse(new byte[0], false, 8),
            };
            Assert.Equal(new[] { (20, 4), (40, 4), (80, 5), (160, 5), (160, 6), (320, 7), (20, 5) }, cases.Select(i => (i.Width, i.Gen)));
        }

        [Fact]
        public void IeInfo_ReadsLoadAndRoamingAndStopsAtAMalformedElement()
        {
            // Station count and utilization come from element 11. The three elements after it
            // together give the k/v/r label.
            var i = Parse(Ie(11, 7, 0, 128, 0, 0), Ie(70, 0, 0, 0, 0, 0), Ie(127, 0, 0, 8), Ie(54, 1, 2, 0));
            Assert.Equal((7, 50, "802.11k/v/r"), (i.Stations.Value, i.Utilization.Value, i.RoamLabel));
            var none = Parse(Ie(127, 0, 0, 0));
            Assert.Equal((null, ""), (none.Utilization, none.RoamLabel));
            // Element 48 claims 40 bytes but only two follow, so parsing stops there. The SSID
            // read before it is kept, and security falls back to WEP as with no element. The
            // element 70 behind it is never read, so the roaming label stays empty.
            var cut = Parse(Ie(0, 65), new byte[] { 48, 40, 1, 0 }, Ie(70, 0));
            Assert.Equal(("A", "WEP", ""), (cut.Ssid, cut.Security, cut.RoamLabel));
        }

        [Fact]
        public void Net_OverlapsWhenTheSpectrumMeetsOnTheSameBand()
        {
            // On 2.4 GHz, centres 15 MHz apart overlap, while 25 MHz apart do not. In the 5 GHz
            // pairs, the element 192 data widens the first network to reach 5240 MHz but not 5260
            // MHz. Two plain channels 20 MHz apart stay clear. The last pair sits on different
            // bands.
            Assert.True(Bss("a", 2412000).Overlaps(Bss("b", 2427000)));
            Assert.False(Bss("a", 2412000).Overlaps(Bss("b", 2437000)));
            Assert.True(Bss("a", 5180000, Ie(192, 1, 42, 0)).Overlaps(Bss("b", 5240000)));
            Assert.False(Bss("a", 5180000, Ie(192, 1, 42, 0)).Overlaps(Bss("b", 5260000)));
            Assert.False(Bss("a", 5180000).Overlaps(Bss("b", 5200000)));
            Assert.False(Bss("a", 5955000).Overlaps(Bss("b", 5955000 - 3540000)));
        }

        [Fact]
        public void Oui_FindsTheMakerAndSpotsVirtualAddresses()
        {
            // A known prefix yields its maker; the a6 address yields no maker and is flagged
            // virtual.
            Assert.Equal(("FREEBOX SAS", false), Oui.Lookup("00:07:cb:12:34:56"));
            Assert.Equal(("", true), Oui.Lookup("a6:5e:60:01:02:03"));
        }

        [Fact]
        public void ClientInfo_ReadsTheAdapterNamedLikeTheCard()
        {
            // Picks the first local adapter with a six-byte MAC and looks it up by its
            // description. The expected MAC is lower case with colons.
            var ni = NetworkInterface.GetAllNetworkInterfaces().First(n => n.GetPhysicalAddress().GetAddressBytes().Length == 6);
            var c = ClientInfo.For(new WlanInterface { Description = ni.Description });
            Assert.Equal(BitConverter.ToString(ni.GetPhysicalAddress().GetAddressBytes()).Replace('-', ':').ToLowerInvariant(), c.Mac);
            // The adapter described as lo gives the loopback IP; an unknown description gives an
            // empty IP.
            Assert.Equal("127.0.0.1", ClientInfo.For(new WlanInterface { Description = "lo" }).Ip);
            Assert.Equal("", ClientInfo.For(new WlanInterface { Description = "aucune" }).Ip);
        }

        [Fact]
        public void PingStats_CountsLossesAndJitterOverReplies()
        {
            // Five attempts, three replies, so loss is 2/5 = 40 %. Jitter is the mean gap between
            // successive replies: (|20-10| + |14-20|) / 2 = 8. The summary's 15 ms is the mean
            // 44/3 rounded.
            var rtts = new List<long?> { 10, null, 20, 14, null };
            var s = PingStats.Of(rtts);
            Assert.Equal((3, 40.0, 8.0), (s.Replies, s.Loss, s.Jitter));
            Assert.Equal("15 ms · gigue 8 ms · 40 % perdus", Pinger.Summary(rtts));
            // With no reply at all, the summary says so instead of showing numbers.
            Assert.Equal("aucune réponse", Pinger.Summary(new List<long?> { null }));
        }

        [Fact]
        public void Speed_KeepsTheErrorWhenNothingListens()
        {
            // FreePort returns a port nobody listens on, so the download returns 0 and LastError
            // keeps the connection error.
            Api.Cfg.SpeedServer = "http://127.0.0.1:" + SpeedServer.FreePort();
            Assert.Equal(0, Speed.Down(2, 2, CancellationToken.None, null));
            Assert.NotEqual("", Speed.LastError);
        }

        static PingStats Pings(long ms, int lost = 0)
        {
            // Ten pings, the last lost ones as null, e.g. Pings(50, 3) gives seven replies of 50
            // ms and 30 % loss.
            return PingStats.Of(Enumerable.Repeat((long?)ms, 10 - lost).Concat(Enumerable.Repeat((long?)null, lost)).ToList());
        }

        static TestData Good()
        {
            // A measurement expected to pass every criterion: strong signal, fast link, quick
            // replies and high speeds.
            return new TestData
            {
                Conn = new Connection { Ssid = "Maison", Rssi = -50, Phy = 10, TxKbps = 866000, Channel = 36 },
                Gateway = Pings(2), Internet = Pings(12), Down = 300, Up = 50,
            };
        }

        [Fact]
        public void Check_GradesFromTheShareOfGoodCriteria()
        {
            var v = Check.Evaluate(Good());
            Assert.Equal(("A", 100, "Excellente connexion"), (v.Grade, v.Score.Value, v.Text));
            Assert.Equal(new[] { "Wi-Fi", "Box", "Internet" }, v.Items.Select(i => i.Group).Distinct());

            var d = Good();
            // A slower internet ping and low speeds drop the result from A with 100 to B with 80.
            d.Internet = Pings(50);
            d.Down = 5;
            d.Up = 5;
            Assert.Equal(("B", 80), (Check.Evaluate(d).Grade, Check.Evaluate(d).Score.Value));
            // Weak signal, slow link, a lossy gateway and low upload bring it to E with 25. Every
            // criterion that is not Good must carry advice.
            d.Conn = new Connection { Rssi = -85, Phy = 4, TxKbps = 24000, Channel = 36 };
            d.Gateway = Pings(50, 3);
            d.Up = 1;
            v = Check.Evaluate(d);
            Assert.Equal(("E", 25), (v.Grade, v.Score.Value));
            Assert.All(v.Items.Where(i => i.Status != Status.Good), i => Assert.NotEqual("", i.Advice));
        }

        [Fact]
        public void Check_LeavesOutWhatWasNotMeasured()
        {
            var d = Good();
            // With no gateway measurement and a speed error, the Box item and the speed item
            // become Info and leave the score at 100. The speed item shows the error text.
            d.Gateway = null;
            d.SpeedError = "Connexion refusée";
            var v = Check.Evaluate(d);
            Assert.Equal(100, v.Score);
            Assert.Equal(Status.Info, v.Items.Single(i => i.Group == "Box").Status);
            var speed = v.Items.Single(i => i.Label == "Débit");
            Assert.Equal((Status.Info, "Connexion refusée"), (speed.Status, speed.Text));
            Assert.NotEqual("", speed.Advice);

            // When every internet ping is lost, the grade is E with no score at all.
            d.Internet = Pings(0, 10);
            v = Check.Evaluate(d);
            Assert.Equal(("E", (int?)null, "Pas d'accès à Internet"), (v.Grade, v.Score, v.Text));
        }

        [Fact]
        public void Check_JudgesBandAndChannelFromTheScan()
        {
            var d = Good();
            // Voisin on 2427 MHz is 10 MHz from 2437 MHz and overlaps. Loin on 2462 MHz is 25 MHz
            // away and does not, hence one neighbour.
            d.Net = Bss("Maison", 2437000);
            d.Scan = new List<Net> { d.Net, Bss("Voisin", 2427000), Bss("Loin", 2462000) };
            Item Band() { return Check.Evaluate(d).Items.Single(i => i.Label == "Bande"); }
            Assert.Equal(Status.Info, Band().Status);
            Assert.Equal("1 réseau(x) voisin(s) sur les mêmes fréquences", Check.Evaluate(d).Items.Single(i => i.Label == "Canal").Text);
            // Adding the same SSID on 5 GHz, while the connected entry is on 2437 MHz, turns the
            // band item from Info to Warn with advice.
            d.Scan.Add(Bss("Maison", 5180000));
            Assert.Equal(Status.Warn, Band().Status);
            Assert.NotEqual("", Band().Advice);
        }
    }
}
