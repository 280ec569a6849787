using System;
using System.Collections.Generic;
using DemoVelviVikCTL04_KT02;
using Xunit;

namespace DemoVelviVikCTL04_KT02.Tests
{
    public class HelperTests
    {
        [Fact]
        public void CtrlPassHoldsThePasswordForTheSession()
        {
            int session = 0x1234;
            PasswordSupport.CtrlPass p = PasswordSupport.ToCtrlPass("Segreto!", session);

            char[] read = new char[p.Size];
            for (int i = 0; i < p.Size; i++)
            {
                int value = ((p.Pass[p.Offset + i] & 0x1F) << 3) | (p.Pass[p.Offset + i - 1] >> 5);
                read[i] = (char)(value ^ (i % 2 == 1 ? session >> 8 : session & 0xFF));
            }
            Assert.Equal("Segreto!", new string(read));

            Assert.Throws<Exception>(() => PasswordSupport.ToCtrlPass(new string('x', 26), session));
        }

        [Fact]
        public void JournalRecordsAreKeyedByMaskAndCode()
        {
            Dictionary<int, JournalMessageRecord> records = VelvivikHelper.ParseJournalMessageRecords(
                "<Records><Record Code=\"0x11\" Mask=\"1\" Type=\"2\" Parser=\"0\">Passaggio</Record>" +
                "<Record Code=\"118\" Mask=\"0\" Type=\"1\" Parser=\"0\">Bloccato</Record></Records>");

            Assert.Equal(2, records.Count);
            Assert.Equal("Passaggio", records[(1 << 8) + 0x11].text);
            Assert.Equal("Bloccato", records[118].text);
        }
    }
}
