/*
 * Checks, without a reader, the pieces the reader jobs rely on. These are TLV parsing and length
 * writing, the split done by CompareList, CallbackOperation's success and failure paths, and
 * CAPK.UpdateCAKeys running a build step and an update step for each key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelsaLio;
using Xunit;

namespace BelteRio.Tests
{
    /// <summary>
    /// The rules that the jobs rest on: TLV, CompareList and the CA key updates
    /// </summary>
    public class RulesTests
    {
        [Fact]
        public void TlvParsesMultiByteTagsLongLengthsAndConstructedObjects()
        {
            // The modulus is 0x81 bytes, so DFDF7B needs the long-form length 8181. FA then holds
            // 5 bytes for DFDF7A plus 3 + 2 + 129 for DFDF7B, a total of 139 = 0x8B, written as
            // 818B.
            string modulus = string.Concat(Enumerable.Repeat("AB", 0x81));
            string inner = "DFDF7A0105" + "DFDF7B8181" + modulus;
            var list = TLV.parseTLVData("9F1A020840" + "FA818B" + inner + "C4020100");

            // The parent FA comes before its two inner tags, and C4 comes after them.
            Assert.Equal(new[] { "9F1A", "FA", "DFDF7A", "DFDF7B", "C4" }, list.Select(x => x.Tag));
            Assert.Equal(inner, TLV.getTagValue(list, "FA"));
            Assert.Equal(modulus, TLV.getTagValue(list, "DFDF7B"));
            Assert.Equal("0100", TLV.getTagValue(list, "C4"));
            Assert.Equal("", TLV.getTagValue(list, "9F33"));
        }

        [Fact]
        public void TlvWritesTheLengthInBerForm()
        {
            Assert.Equal("9F1A020840", new TLV("9F1A", "0840").ToString());
            // 0x100 hex digits are 128 bytes, just past the short form, so the length is 8180.
            // 0x200 digits are 256 bytes, so the length is 820100.
            Assert.Equal("FA8180" + new string('0', 0x100), (string)new TLV("FA", new string('0', 0x100), -1));
            Assert.Equal("FA820100" + new string('0', 0x200), new TLV("FA", new string('0', 0x200)).ToString());
            Assert.Equal("FA00", new TLV("FA", "").ToString());
        }

        [Fact]
        public void CompareListSplitsTheTargetIntoMatchedAndUnmatched()
        {
            var device = new[] { KeyValuePair.Create("9F1A", "0840"), KeyValuePair.Create("5F2A", "0978") };
            var file = new[] { KeyValuePair.Create("9F1A", "0840"), KeyValuePair.Create("5F2A", "0840"), KeyValuePair.Create("9F33", "0978") };
            // KeyValuePair has no default ordering, so a comparison on key and then on value is
            // passed in.
            Comparison<KeyValuePair<string, string>> byKeyThenValue = (x, y) => x.Key.CompareTo(y.Key) != 0 ? x.Key.CompareTo(y.Key) : x.Value.CompareTo(y.Value);

            // 5F2A has a different value and 9F33 is absent from the device, so only 9F1A matches
            // and CompareList returns false.
            Assert.False(utils.CompareList(device, file, out var matched, out var unmatched, byKeyThenValue));
            Assert.Equal(new[] { "9F1A" }, matched.Select(x => x.Key));
            Assert.Equal(new[] { "5F2A", "9F33" }, unmatched.Select(x => x.Key));

            Assert.True(utils.CompareList(new[] { "A", "B", "C" }, new[] { "C", "A" }, out var all, out var none));
            // Matched items keep the target's order, C before A.
            Assert.Equal(new[] { "C", "A" }, all);
            Assert.Empty(none);
        }

        [Fact]
        public void CallbackOperationRunsTheJobThenItsSuccessOrFailureCallback()
        {
            var called = new List<string>();
            string answer = "token";
            var operation = new CallbackOperation<string>(() => answer, () => { called.Add("success"); return true; }, () => { called.Add("failed"); return false; });

            Assert.True(operation.Invoke());
            Assert.Equal("token", operation.GetResult());
            answer = null;
            // A null result from the job is expected to take the failure path.
            Assert.False(operation.Invoke());
            Assert.Equal(new[] { "success", "failed" }, called);
        }

        [Fact]
        public void UpdateCAKeysBuildsThenUpdatesEveryKeyAndStopsOnFailure()
        {
            var keys = CAPK.CAPKeys.fromFile("Data/CAPKeys.xml");
            var updated = new List<string>();
            var build = new CallbackOperation<int, int, string, string>((slot, database, tags) => "MAC" + slot);
            var update = new CallbackOperation<int, int, string, string, bool>((slot, database, tags, token) =>
            {
                updated.Add(slot + "/" + database + "/" + token + "/" + tags);
                return true;
            });

            Assert.True(CAPK.UpdateCAKeys(keys, build, update));
            // Each key gets its own build token, in slots 0 and 1 of database 1, together with its
            // tag list.
            Assert.Equal(new[] { "0/1/MAC0/" + keys.PKey[0].ToTagList(), "1/1/MAC1/" + keys.PKey[1].ToTagList() }, updated);
            // The RID is under DFDF79 and the index under DFDF7A, and the modulus length is in
            // long form: 8182 means 130 bytes.
            Assert.StartsWith("DFDF7905A000000004DFDF7A0105DFDF7B8182", keys.PKey[0].ToTagList());

            updated.Clear();
            var refuse = new CallbackOperation<int, int, string, string, bool>((slot, database, tags, token) => { updated.Add(token); return false; });
            Assert.False(CAPK.UpdateCAKeys(keys, build, refuse));
            // The first refused update stops the run, so the second key never reaches the update
            // step.
            Assert.Equal(new[] { "MAC0" }, updated);
        }
    }
}
