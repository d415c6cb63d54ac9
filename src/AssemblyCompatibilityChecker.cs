/*
 * Checks whether two files named on the command line are compatible, printing a message and
 * exiting with code 1 when they are not. Each file's PE headers are read directly to find a CLR
 * header, and only files that have one are loaded. Two unmanaged files pass. A managed file paired
 * with an unmanaged one fails, and two managed assemblies must have equal versions.
 */
#undef DEBUG
using System;
using System.IO;
using System.Reflection;

namespace AssemblyCompat {
    class AssemblyCompatibilityChecker {
        static void Main(string[] args)
        {
            // Exit before indexing args, since any count other than two is a usage error.
            if (args.Length != 2) {
                Console.WriteLine("Provide two assemblies!");
                Environment.Exit(1);
            }
            
            try {
                CheckAssemblyCompatibility(args[0], args[1]);    
            } catch (Exception e) {
                Console.WriteLine(e.Message);
                Environment.Exit(1);
            }
        }
        
        static void CheckAssemblyCompatibility(string assembly1, string assembly2) {
            Assembly ass1 = LoadAssembly(assembly1);
            Assembly ass2 = LoadAssembly(assembly2);
            // With neither file managed there is nothing to compare, so the pair is accepted.
            if (ass1 == null && ass2 == null) return;
            if (ass1 == null || ass2 == null) throw new Exception(String.Format("Failed to get assembly information for one of two plugins: {0}", (ass1 == null ? assembly1 : assembly2)));
            if (ass1.GetName().Version != ass2.GetName().Version)
                throw new Exception(String.Format("Assembly {0} is incompatible with {1}, versions are {2} and {3}", assembly1, assembly2, ass1.GetName().Version, ass2.GetName().Version));
        }
        
        static Assembly LoadAssembly(string file)
        {
            if (!File.Exists(file)) throw new Exception(String.Format("File {0} does not exist!", file));
            // Returning null instead of throwing lets the caller tell unmanaged files from missing
            // ones.
            if (!IsManagedAssembly(file)) return null;
            return Assembly.UnsafeLoadFrom(file);
        }

        static bool IsManagedAssembly(string file)
        {
            try {
                using (Stream fStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    using (BinaryReader binReader = new BinaryReader(fStream))
                    {
                        //Read the CLR runtime header data directory of the PE file
                        fStream.Position = 0x3C;
                        UInt32 peHeaderPointer = binReader.ReadUInt32();
                        // Offset 0x3C holds the PE header position, and the optional header magic
                        // lies 0x18 past it.
                        fStream.Position = peHeaderPointer + 0x18;
                        UInt16 magic = binReader.ReadUInt16();
                        // Magic 0x20B marks PE32+, whose larger optional header moves the CLR
                        // directory from 0xE8 to 0xF8.
                        long clrOffset = magic == 0x20B ? 0xF8 : 0xE8;
                        fStream.Position = peHeaderPointer + clrOffset;
                        UInt64 clrHeaders = binReader.ReadUInt64();
                        // The RVA and size are read as one value, and zero means no CLR header.
                        return 0UL != clrHeaders;
                    }
                }
            } catch {}
            // Truncated or unreadable files reach here through the catch and count as unmanaged.
            return false;
        }
    }
}
