/*
 * Calls public classes in-process instead of through the executable. The tests cover a
 * COVID19Rules panel read from .csv and from its encoded .csx, replicate dealiasing in
 * MoreSamplesDealiasing, and Cipher's two schemes for strings and files.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Pelmemex.BioMark.BiomarkC19I.Tests
{
    /// <summary>
    /// The public classes that the program itself does not call.
    /// </summary>
    public class PublicClassTests
    {
        [Fact]
        public void Covid19RulesInterpretsFromCsvAndCsx()
        {
            string text = "Maximum Positive Ct,30\nNumber of Positives,2\nInterpretive Assays,N1,RP\nRule #1,+,+,Positive\nRule #2,-,+,Negative\n";
            string folder = Exe.NewFolder();
            File.WriteAllText(Path.Combine(folder, "rules.csv"), text);
            Cipher.WriteEncodedFile(text, Path.Combine(folder, "rules.csx"), Cipher.Scheme.BiomarkScheme);

            // The same assertions run on both files, so the encoded panel must parse to the same
            // rules.
            foreach (string file in new[] { "rules.csv", "rules.csx" })
            {
                var rules = new COVID19Rules(Path.Combine(folder, file));

                Assert.Equal("30.00", rules.MaximumPostiveCt);
                // Both RP replicates are called, but 31 lies past the cutoff of 30, which leaves
                // one positive where the panel asks for two; the expected result is Unknown.
                var (signs, interpretation) = rules.Interpret(
                    new[] { new List<double> { 999, 999 }, new List<double> { 25, 31 } },
                    new[] { new List<bool> { false, false }, new List<bool> { true, true } });
                Assert.Equal("Unknown", interpretation);
                (signs, interpretation) = rules.Interpret(
                    new[] { new List<double> { 999, 999 }, new List<double> { 25, 26 } },
                    new[] { new List<bool> { false, false }, new List<bool> { true, true } });
                // RP at 25 and 26 lies within 30 and N1 is undetected, so the signs read -,+ and
                // match Rule #2.
                Assert.Equal(new[] { Sign.Negative, Sign.Positive }, signs);
                Assert.Equal("Negative", interpretation);
            }

            File.WriteAllText(Path.Combine(folder, "short.csv"), text.Replace("Rule #2,-,+,", "Rule #2,-,"));
            // Assert.Throws checks the exact type, so the reader must throw System.Exception
            // itself, not a subclass.
            Assert.Throws<System.Exception>(() => new COVID19Rules(Path.Combine(folder, "short.csv")));
        }

        [Fact]
        public void DealiasingClearsCallsTooFarBehindTheEarliestCt()
        {
            var assays = new InterpretiveAssays();
            assays.Add(new InterpretiveAssay { Name = "N1", MaximumPostiveCt = 35 });
            var calls = new List<bool> { true, true, true, true };
            var ctsAndCalls = new Dictionary<string, (string, List<double>[], List<bool>[])>
            {
                // The calls list is the same object handed to Run, so the changes Run makes show
                // up in it.
                ["S01<A>"] = ("Pat1", new[] { new List<double> { 20, 24, 26, 36 } }, new[] { calls })
            };

            // With a gap of 5, the replicate at 26, which is 6 behind the earliest 20, is expected
            // to lose its call; 24 keeps its call, and so does 36, which lies past the cutoff of
            // 35.
            new MoreSamplesDealiasing(assays, ctsAndCalls) { MinimumCtGaps = new[] { 5.0 } }.Run();

            Assert.Equal(new[] { true, true, false, true }, calls);
        }

        [Fact]
        public void CipherEncodesAndDecodesStringsInBothSchemes()
        {
            string text = "Controls,N1,N2,RP,Meet,Not Meet";
            ushort[] biomark = null;
            uint[] topaz = null;
            string fromBiomark = string.Empty, fromTopaz = string.Empty;

            // The array type passed by ref picks the scheme, ushort or uint, matching the 2 or 4
            // bytes per character in the file test.
            Cipher.EncodeString(text, ref biomark);
            Cipher.EncodeString(text, ref topaz);
            Cipher.DecodeString(biomark, ref fromBiomark);
            Cipher.DecodeString(topaz, ref fromTopaz);

            Assert.NotEqual(text[0], (char)biomark[0]);
            Assert.NotEqual(text[0], (char)topaz[0]);
            Assert.Equal(text, fromBiomark);
            Assert.Equal(text, fromTopaz);
        }

        [Theory]
        [InlineData(Cipher.Scheme.BiomarkScheme, 2)]
        [InlineData(Cipher.Scheme.TopazScheme, 4)]
        public void CipherWritesAndReadsEncodedFiles(Cipher.Scheme scheme, int bytesPerCharacter)
        {
            string text = "Assay,Maximum Positive Ct\nN1,32\n";
            string path = Path.Combine(Exe.NewFolder(), "panel.csx");

            Cipher.WriteEncodedFile(text, path, scheme);

            // The 32-character text gives 64 bytes in one scheme and 128 in the other.
            Assert.Equal(text.Length * bytesPerCharacter, new FileInfo(path).Length);
            Assert.DoesNotContain("Assay", File.ReadAllText(path));
            Assert.Equal(text, Cipher.ReadEncodedFile(path, scheme));
        }
    }
}
