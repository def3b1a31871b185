/*
 * Covers four areas: packing membership data to text, reading nested JSON replies, writing nested
 * JSON fields, and mapping integer codes to the error enum. Packed text is unpacked into a fresh
 * object and compared through its MmsDataStruct. A successful unpack returns an empty string. A
 * failed unpack must return non-empty text and leave the previous data untouched.
 */
using System;
using System.Collections.Generic;
using DalviRel.Security;
using DalviRel.Security.JSON;
using Xunit;

namespace SecurityTests
{
    public class DataTypesTests
    {
        private static MMSData SampleMembership()
        {
            MMSData data = new MMSData();
            data.MemberLastName = "Müller";
            // The three dates use Local, Utc and unspecified kinds, so the round trip covers each
            // DateTimeKind.
            data.MembershipPackDate = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Local);
            data.MembershipExpireDate = new DateTime(2027, 1, 2, 0, 0, 0, DateTimeKind.Utc);
            data.FirstUseDate = new DateTime(2026, 2, 3);
            data.TotalShotsTaken = 1234;
            data.TotalShotsTakenLastUpdatedDate = new DateTime(2026, 11, 30, 12, 0, 0);
            return data;
        }

        [Fact]
        public void MMSData_PackedText_UnpacksToEveryField_EvenWithDeviceBufferPadding()
        {
            MMSData original = SampleMembership();
            string packed = original.PackToString(1024);

            MMSData read = new MMSData();
            // The packed text is padded with NUL characters up to the 1024 given to PackToString,
            // and unpacking still reports no error.
            Assert.Equal("", read.UnpackFromString(packed + new string('\0', 1024 - packed.Length)));
            Assert.Equal(original.MmsDataStruct, read.MmsDataStruct);

            MMSData copy = new MMSData();
            // Feeding the read struct back through SetData and packing again gives identical text,
            // so the packed form depends only on the struct.
            copy.SetData = read.MmsDataStruct;
            Assert.Equal(packed, copy.PackToString(1024));
        }

        [Fact]
        public void MMSData_PackToString_ShortensTheNameToFitMaxLength()
        {
            MMSData data = SampleMembership();
            data.MemberLastName = new string('x', 100);
            // A 100-character name under a 100-character limit is cut; the read-back below shows
            // 14 characters survive.
            string packed = data.PackToString(100);
            Assert.True(packed.Length <= 100);
            MMSData read = new MMSData();
            Assert.Equal("", read.UnpackFromString(packed));
            Assert.Equal(new string('x', 14), read.MemberLastName);
        }

        [Theory]
        [InlineData("")]
        [InlineData("not membership data")]
        [InlineData("0102")]
        [InlineData("02004142")]
        public void MMSData_UnpackFromString_GivesAnErrorTextAndKeepsTheData(string text)
        {
            // Each case (empty text, non-hex text and short hex strings) must produce an error
            // message.
            MMSData data = SampleMembership();
            Assert.NotEqual("", data.UnpackFromString(text));
            // A freshly built sample is the reference, showing the failed unpack changed no field.
            Assert.Equal(SampleMembership().MmsDataStruct, data.MmsDataStruct);
        }

        [Fact]
        public void MMSData_UnpackFromString_RejectsAWrongLengthAndABadDate()
        {
            string packed = new MMSData().PackToString(1024);
            MMSData data = new MMSData();
            // Two extra hex digits make the length wrong.
            Assert.NotEqual("", data.UnpackFromString(packed + "00"));
            // Sixteen hex digits after the first four are overwritten; the test expects the unpack
            // to reject the date stored there.
            string badDate = packed.Substring(0, 4) + "FFFFFFFFFFFFFF3F" + packed.Substring(4 + 16);
            Assert.NotEqual("", data.UnpackFromString(badDate));
        }

        [Fact]
        public void JSONObject_ReadsTheShotCounterReply()
        {
            JSONObject reply = new JSONObject("{\"code\":\"0\",\"status\":\"success\",\"data\":{\"data\":{\"COLUMNS\":[\"esn\",\"clientShotCount\"],\"DATA\":[[\"SN1\",\"12\"]]}},\"message\":null}");
            Assert.Equal("success", reply.GetField("status").str);
            // The quoted "0" still reads as the number 0 through n. A JSON null gives a null str,
            // while a missing key makes GetField itself return null.
            Assert.Equal(0f, reply.GetField("code").n);
            Assert.Null(reply.GetField("message").str);
            Assert.Null(reply.GetField("missing"));
            JSONObject table = reply.GetField("data").GetField("data");
            Assert.Equal(new[] { "esn", "clientShotCount" }, table.GetField("COLUMNS").list.ConvertAll(c => c.str));
            // The indexer and GetField reach the same fields; DATA is a list of rows, each a list
            // of cells.
            Assert.Equal("12", table["DATA"].list[0].list[1].str);
            Assert.Equal(7f, new JSONObject("{\"code\":7}")["code"].n);
        }

        [Fact]
        public void JSONObject_WritesNestedFields_AndToDictionaryGivesObjectsAsJsonText()
        {
            JSONObject inner = new JSONObject();
            inner.AddField("clientTotalShots", 5);
            inner.AddField("clientTotalShotsDate", "1/2/2026");
            JSONObject outer = new JSONObject();
            outer.AddField("SN1", inner);
            outer.AddField("note", "a \"quoted\" text");

            // The written object is serialized, parsed again and flattened. String fields come
            // back unescaped, and a nested object comes back as JSON text that parses once more.
            Dictionary<string, string> fields = new JSONObject(outer.ToString()).ToDictionary();
            Assert.Equal("a \"quoted\" text", fields["note"]);
            JSONObject reread = new JSONObject(fields["SN1"]);
            Assert.Equal(5f, reread["clientTotalShots"].n);
            Assert.Equal("1/2/2026", reread["clientTotalShotsDate"].str);
        }

        [Fact]
        public void ReturnErrorByIntCode_MapsKnownCodesAndTreatsOthersAsOther()
        {
            // Known codes map to their own enum values; a negative value and an unlisted large
            // value both become RIPE_ERR_OTHER.
            Assert.Equal(RIPEErrType.ripeErr_OK, RIPE.ReturnErrorByIntCode(0));
            Assert.Equal(RIPEErrType.RIPE_ERR_INVALID_DEVICE_STATE, RIPE.ReturnErrorByIntCode((int)RIPEErrType.RIPE_ERR_INVALID_DEVICE_STATE));
            Assert.Equal(RIPEErrType.RIPE_ERR_OTHER, RIPE.ReturnErrorByIntCode(-5));
            Assert.Equal(RIPEErrType.RIPE_ERR_OTHER, RIPE.ReturnErrorByIntCode(999));
        }
    }
}
