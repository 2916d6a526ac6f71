/*
 * Tests TypeEmitter, which builds byte-based enums at run time in the talronorEmitted namespace
 * and keeps them by name in the shared Instance. Because Instance lives across tests, each test
 * uses names that no other test emits. Enums can be found, copied under a new name, serialized
 * with a BinaryFormatter, saved to an assembly file and copied back in from one.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using melriFen;
using Xunit;

namespace briveRio.Tests
{
    // A compiled enum for LoadFromAssembly to copy; emitted enums are byte based.
    public enum TestLevel : byte { Low = 1, High = 2 }

    public class TypeEmitterTests
    {
        [Fact]
        public void EnumsAreEmittedFoundCopiedSavedAndLoaded()
        {
            // The names and byte values are paired by position, so Red is 1 and Green is 2.
            Type colours = TypeEmitter.Instance.EmitEnum("TestColours", new[] { "Red", "Green" }, new byte[] { 1, 2 });
            Assert.Same(colours, TypeEmitter.Instance.FindEnum("TestColours"));
            Assert.Equal("talronorEmitted.TestColours", colours.FullName);
            Assert.Null(TypeEmitter.Instance.FindEnum("TestMissing"));
            // Each name is emitted once.
            Assert.ThrowsAny<ArgumentException>(() => TypeEmitter.Instance.EmitEnum("TestColours", new[] { "Blue" }, new byte[] { 3 }));

            // CopyEnum keeps both the names and their byte values, as the parse of Green to 2
            // below shows.
            Type copy = TypeEmitter.Instance.CopyEnum(colours, "TestColoursCopy");
            Assert.Equal(new[] { "Red", "Green" }, Enum.GetNames(copy));
            Assert.Equal((byte)2, Convert.ToByte(Enum.Parse(copy, "Green")));

            var stream = new MemoryStream();
            // Save and Load round-trip the emitted enums through the stream, and the copy is found
            // again by name after Load.
            TypeEmitter.Save(new BinaryFormatter(), stream);
            stream.Position = 0;
            TypeEmitter.Load(new BinaryFormatter(), stream);
            Assert.Equal(new[] { "Red", "Green" }, Enum.GetNames(TypeEmitter.Instance.FindEnum("TestColoursCopy")));
        }

        [Fact]
        public void EmittedEnumsAreSavedToAnAssemblyAndCopiedFromOne()
        {
            TypeEmitter.Instance.EmitEnum("TestSaved", new[] { "One" }, new byte[] { 1 });
            string path = Path.Combine(Environment.CurrentDirectory, "talronorEmitted.dll");
            // The assembly is written to the current directory, which is why the test deletes it
            // from there in finally.
            TypeEmitter.SaveToAssembly("talronorEmitted.dll");
            try
            {
                // Loads from the file's bytes rather than its path, so this load does not hold the
                // file open.
                Assert.Contains("talronorEmitted.TestSaved", System.Reflection.Assembly.Load(File.ReadAllBytes(path)).GetTypes().Select(t => t.FullName));

                // An enum known by name is kept; a new one is copied in under its own name.
                Type saved = TypeEmitter.Instance.FindEnum("TestSaved");
                TypeEmitter.Instance.LoadFromAssembly(path);
                Assert.Same(saved, TypeEmitter.Instance.FindEnum("TestSaved"));
                // The test assembly holds TestLevel, which Instance does not know yet, so it is
                // copied in with the names Low and High.
                TypeEmitter.Instance.LoadFromAssembly(typeof(TestLevel).Assembly.Location);
                Assert.Equal(new[] { "Low", "High" }, Enum.GetNames(TypeEmitter.Instance.FindEnum("TestLevel")));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
