/*
 * Scans a compressed binary for embedded compressed blocks and writes each block it can unpack to
 * its own file. Main loads the whole input into memory and tries Decompress at each byte offset.
 * On success it skips past the block using the block's length header; on failure or an exception
 * it moves on by one byte. Decompress reads a big-endian length, then a stream of one-byte opcodes
 * for back-references, literal runs, repeated bytes and zero runs. Offsets of recovered blocks are
 * saved to Offset_Locations.txt in the order they were found.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace GoemonDecompressPlus
{
    class Program
    {
        /// <summary>
        /// Default start offset for Decompress when a caller gives none; Main always passes its own
        /// offset.
        /// </summary>
        const int PastHeader = 0x34;

        static void Main(string[] args)
        {
            string File_Name;

            if (args.Length == 0)
            {
                Console.WriteLine("Mystical Ninja for N64 decompression plus");
                Console.WriteLine(" By Fenwick -- Original code by Tobrin");
                Console.WriteLine("Drag and drop a compressed file and press Enter. \n");

                File_Name = Console.ReadLine();
                Console.WriteLine(" Verifying file... Please wait warmly");
            }
            else
            {
                File_Name = args[0];
                Console.WriteLine("Mystical Ninja for N64 decompression plus");
                Console.WriteLine(" By Fenwick -- Original code by Tobrin");
                Console.WriteLine("  Verifying file... Please wait warmly");

            }
            string Output_Name;
            // A dragged-and-dropped path may arrive in quotes, so the first two quote characters
            // are removed.
            if (File_Name.IndexOf("\"") >= 0)
            {
                int remindex = File_Name.IndexOf("\"");
                File_Name = File_Name.Remove(remindex, 1);
                remindex = File_Name.IndexOf("\"");
                File_Name = File_Name.Remove(remindex, 1);
            }
            
            int File_Number = 1;
            long Offset = 0;
            try
            {
                FileStream fs = new FileStream(File_Name, FileMode.Open);
                byte[] inputFile = new byte[fs.Length];
                long fileSize = fs.Length;
                fs.Read(inputFile, 0, inputFile.Length);
                fs.Close();
                List<string> offsetValues = new List<string>();
                while (Offset < fileSize)
                {
                    try
                    {
                        byte[] outFile = Decompress(inputFile, Offset);
                    
                        // A block is accepted only when the output is longer than one byte.
                        // Decompress returns a one-byte array as its failure signal, and an empty
                        // array when the length header spans no opcodes.
                        if (outFile.Length > 1)
                        {
                            Output_Name = "DecompressedFile_" + File_Number.ToString();
                            FileStream decompressedFile = new FileStream(Output_Name, FileMode.Create);
                            decompressedFile.Write(outFile, 0, outFile.Length);
                            decompressedFile.Flush();
                            decompressedFile.Close();
                            offsetValues.Add(Offset.ToString());
                            // This is the same big-endian length that Decompress read: bytes 12 34
                            // 56 78 give 0x12345678. It is counted from the block start, header
                            // included, so adding it moves Offset to the end of the span
                            // Decompress was bounded by.
                            UInt32 fileLength = (uint)((inputFile[Offset] << 0x18) + (inputFile[Offset + 1] << 0x10) + (inputFile[Offset + 2] << 8) + (inputFile[Offset + 3]));
                            Offset += fileLength;
                            File_Number += 1;
                            Console.WriteLine("Successfully created {0}.", Output_Name);
                        }
                        else
                        {
                            Offset += 1;
                        }
                    }
                    catch
                    {
                        // Any exception, such as indexing past the end of the array, just means no
                        // block starts at this offset.
                        Offset += 1;
                    }
                }
                // Offsets are written as decimal numbers, one per line, in the same order as
                // DecompressedFile_1, _2 and so on.
                File.WriteAllLines("Offset_Locations.txt", offsetValues);
                Console.WriteLine("Files decompressed successfully");
                Console.WriteLine("    Press any key to close.");
               
            }
            catch
            {
              Console.WriteLine("Invalid file name or location.");
            }

        }

        /// <summary>
        /// Decodes one block at startOffset, bounded by its length measured from startOffset. Each
        /// pass consumes one opcode and its operands and appends to outputData. The next opcode is
        /// read at the end of the pass, before the bound is checked again.
        /// </summary>
        public static byte[] Decompress(byte[] inputFile, long startOffset = PastHeader)
        {
            
            UInt32 length = (uint)((inputFile[startOffset] << 0x18) + (inputFile[startOffset + 1] << 0x10) + (inputFile[startOffset + 2] << 8) + (inputFile[startOffset + 3]));
            List<byte> outputData = new List<byte>();
            UInt32 inputPos = (UInt32)startOffset + 4;
            byte currentOp = inputFile[inputPos];
            inputPos++;
            while (inputPos < length + startOffset)
            {
                if (currentOp < 0x80) //Copy memory previously read from destination file
                {
                    byte distanceByte = inputFile[inputPos];
                    inputPos++;
                    // The distance is the low two opcode bits joined with the next byte, so 0 to
                    // 1023 bytes back from the end of the output. The copy length is bits 2 to 6
                    // of the opcode plus 2, giving 2 to 33. Example: 05 03 gives distance 0x103 =
                    // 259 and length 3.
                    int distance = ((currentOp << 0x8) + distanceByte) & 0x3FF;
                    distance = outputData.Count - distance;
                    int memoryCopyLength = (currentOp >> 0x2) + 0x2;
                    // Copying one byte at a time means a distance shorter than the length repeats
                    // bytes that this same copy has just written.
                    while (memoryCopyLength > 0)
                    {
                        if (distance >= 0)
                        {
                            outputData.Add(outputData[distance]);
                            distance++;
                            memoryCopyLength--;
                        }
                        else{
                            // A reference before the start of the output marks this offset as not
                            // a block.
                            return new byte[1];
                        }
                    }
                }

                else if (currentOp < 0xA0) //Copy memory from compressed file
                {
                    // Opcodes 0x80 to 0x9F copy 0 to 31 literal bytes from the input.
                    int copyLength = currentOp & 0x1F;
                    while (copyLength > 0)
                    {
                        outputData.Add(inputFile[inputPos]);
                        inputPos++;
                        copyLength--;
                    }
                }
                else if (currentOp < 0xE0) //Add single byte many times
                {
                    // Only the low five bits count, so 0xA5 and 0xC5 both repeat the next byte 7
                    // times.
                    int copyLength = (currentOp & 0x1F) + 0x2;
                    byte copyByte = inputFile[inputPos];
                    inputPos++;
                    while (copyLength > 0)
                    {
                        outputData.Add(copyByte);
                        copyLength--;
                    }
                }
                else if (currentOp < 0xFF) //Add zero many times
                {
                    // Opcodes 0xE0 to 0xFE add 2 to 32 zeros and take no operand.
                    int copyLength = (currentOp & 0x1F) + 0x2;

                    while (copyLength > 0)
                    {
                        outputData.Add(0x00);
                        copyLength--;
                    }
                }
                else // Add zeroes with next byte as extra length
                {
                    byte lengthByte = inputFile[inputPos];
                    inputPos++;
                    // Opcode 0xFF takes a length byte, giving 2 to 257 zeros.
                    int copyLength = lengthByte + 0x2;

                    while (copyLength > 0)
                    {
                        outputData.Add(0x00);
                        copyLength--;
                    }
                }
                currentOp = inputFile[inputPos];
                inputPos++;
            }
            return (outputData.ToArray());
        }
    }
}
