/*
 * Tests two static helpers of HardwareWindows: building a Pix payload string with its checksum,
 * and the guard that refuses to send raw bytes when no printer is configured.
 */
using System;
using RalnoLix;
using Xunit;

namespace RalnoLix.Tests
{
    public class HardwareTests
    {
        // Expected payloads were built apart from the code, their CRC-16/CCITT-FALSE taken with
        // Python's binascii.crc_hqx(payload, 0xFFFF).
        [Fact]
        public void GerarCodigoPix_MontaPayloadComCrc()
        {
            // The merchant name is expected in upper case, without accents, and cut to 25
            // characters.
            Assert.Equal("00020126370014br.gov.bcb.pix0115pix@loja.com.br520400005303986540537.505802BR5925MERCEARIA SAO JOAO DA PRA6009SAO PAULO62120508RALNOLIX630427B7",
                HardwareWindows.GerarCodigoPix("pix@loja.com.br", "Mercearia São João da Praça Central", "São Paulo", 37.5m));
            Assert.Equal("00020126370014br.gov.bcb.pix0115pix@loja.com.br5204000053039865802BR5925MERCEARIA SAO JOAO DA PRA6009SAO PAULO62120508RALNOLIX6304CDF1",
                HardwareWindows.GerarCodigoPix("pix@loja.com.br", "Mercearia São João da Praça Central", "São Paulo", 0m));
            // A key made only of spaces yields an empty string instead of a payload.
            Assert.Equal("", HardwareWindows.GerarCodigoPix("  ", "Loja", "Cidade", 10m));
        }

        [Fact]
        public void EnviarBytesImpressora_SemImpressoraPedeConfiguracao()
        {
            // An empty printer name must fail before anything is sent, with a message pointing to
            // where a printer is chosen.
            var ex = Assert.Throws<Exception>(() => HardwareWindows.EnviarBytesImpressora("", "Teste", new byte[] { 27, 64 }));
            Assert.Equal("Selecione uma impressora em Equipamentos (F10).", ex.Message);
        }
    }
}
