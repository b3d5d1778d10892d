using System;
using System.Diagnostics;


namespace Brivetec.FRE.Common.Wire.VersacomTOP
{
    public enum EBitPosition
    {
        BIT_0 = 0, BIT_1 = 1, BIT_2 = 2, BIT_3 = 3,
        BIT_4 = 4, BIT_5 = 5, BIT_6 = 6, BIT_7 = 7,
    }

    // ---------------------------
    public class EEPBlock
    {
        /// <summary>
        /// A block holds 32 data bytes with 4 code bytes, giving one flag bit per data byte, since
        /// 4 × 8 = 32.
        /// </summary>
        public const int SIZE = 32;
        public const int CODEBYTES = 4;
        public const int BYTESPERCODE = 8; // CODEBYTES*BYTESPERCODE = SIZE!!

        private EBitPosition CurBitPos;

        /// <summary>
        /// A nonzero value marks a block that is not compressed, and it tells how many data bytes
        /// to write out as they are.
        /// </summary>
        public int DataSizeUncompressed { get; set; } // SANSICOM handles uncompressed

        /// <summary>
        /// ID of the eeprom-block. To identify blocks that must be written again, if the original block had to be cancelled
        /// </summary>
        public int ID { get; set; }

        /// <summary>
        /// [4Byte]
        /// </summary>
        public byte[] Code { get; set; }

        /// <summary>
        /// [32Byte]
        /// </summary>
        public byte[] Data { get; set; }

        private int CurCodeIndex { get; set; }
        private int CurDataIndex { get; set; }

        //----------------------------------------
        public EEPBlock (int id)
        {
            Init ();
            ID = id;
            DataSizeUncompressed = 0; // SANSICOM this BlockType
            //
            Code[0] = 0xFF;
            Code[1] = 0xFF;
            Code[2] = 0xFF;
            Code[3] = 0xFF;
            //
            for (int i = 0; i < SIZE; i++ )
                Data[i] = 0x00;
        }

        //----------------------------------------
        public EEPBlock (byte[] byteArray, int offsetCode, int offsetData)
        {
            Init ();
            DataSizeUncompressed = 0;   // SANSICOM this BlockType
            // The source array must hold 4 code bytes at offsetCode and 32 data bytes at
            // offsetData.
            Array.Copy (byteArray, offsetCode, Code, 0, CODEBYTES);
            Array.Copy (byteArray, offsetData, Data, 0, SIZE);
        }

        /// <summary>
        /// SANSICOM Block (DataSize smaller than 32 Byte) and not compressed
        /// </summary>
        public EEPBlock (byte[] byteArray, int offsetCode, int offsetData, int sizeData)
        {
            Init ();
            DataSizeUncompressed = sizeData; // SANSICOM this size Block
            // The code bytes are all zero, and in this constructor they only serve as a marker.
            for (int i = 0; i < CODEBYTES; i++ )
                Code[i] = 0x00;     // show that no code is used

            // sizeData must not be larger than SIZE, or the copy throws.
            Array.Copy ( byteArray, offsetData, Data, 0, sizeData );
        }

        // --------------------------------------------------------------
        private void Init ()
        {
            ID = 0;
            Data = new byte[ SIZE ];
            Code = new byte[ CODEBYTES ];
            // Code bytes are filled from the last one backwards, starting with bit 0 of Code[3].
            CurCodeIndex = (CODEBYTES - 1);
            CurDataIndex = 0;
            CurBitPos = EBitPosition.BIT_0;
        }

        //----------------------------------------
        public int AddMultiple00Byte(int NumBytes)
        {
            // Setting the flag bit marks a run of zero bytes whose length is the data byte. The
            // length must fit in 7 bits.
            Code[CurCodeIndex] |= (byte)(1 << (int)CurBitPos);
            Data[CurDataIndex] = (byte) NumBytes;
            return Increment();
        }

        //----------------------------------------
        public int AddMultipleFFByte(int NumBytes)
        {
            Code[CurCodeIndex] |= (byte)(1 << (int)CurBitPos);
            // Bit 7 of the data byte selects a run of 0xFF bytes; for example, a run of 5 is
            // stored as 133 (0x85).
            Data[CurDataIndex] = Convert.ToByte(NumBytes + 128);
            return Increment();
        }

        //----------------------------------------
        public int AddByte(byte val)
        {
            // Clearing the flag bit means the data byte is a literal value.
            Code[CurCodeIndex] &= (byte) ~(1 << (int)CurBitPos);
            Data[CurDataIndex] = val;
            return Increment();
        }

        //---------------------------------------------------------
        private int Increment()
        {
            // After bit 7 the next flag goes to bit 0 of the previous code byte.
            if (CurBitPos == EBitPosition.BIT_7)
            {
                CurBitPos = EBitPosition.BIT_0;
                CurCodeIndex--;
            }
            else
                CurBitPos++;

            return ++CurDataIndex;
        }

        //----------------------------------------
        public bool ToEEProm(byte[] eeprom, ref int curEPPosition)
        {
            // Uncompressed blocks bypass run decoding.
            if (DataSizeUncompressed != 0)
                return HandleSansicomToEEProm( eeprom, ref curEPPosition );
            //
            // 1. we have to "decompress" each block 
            // 2. if the code bit is set we have to add multiple 00-Bytes grounded on the data-byte
            // 2.1 if bit 7 of that data-byte is set we add multiple 0xFF-Bytes instead
            // 3. ALL other data bytes should be written as is

            for (int idxCode = Code.Length - 1; idxCode >= 0; idxCode--)
            {
                for (int bitPos = 0; bitPos <= 7; bitPos++)
                {
                    // Code[3] covers data bytes 0 to 7 and Code[0] covers bytes 24 to 31; for
                    // example, idxCode 2 with bit 1 gives data byte 9.
                    int idxData = ( CODEBYTES - 1 - idxCode ) * BYTESPERCODE + bitPos;
                    bool IsNeedToAdd00FF = ( Code[ idxCode ] & 1 << bitPos ) == 1 << bitPos;
                    if (IsNeedToAdd00FF)
                    {
                        byte AddVal;
                        // Additional data is given
                        if ((Data[idxData] & 0x80) == 0x80)
                        {
                            //--00FF
                            AddVal = 0xFF;
                        }
                        else
                        {
                            //--0000
                            AddVal = 0x00;
                        }

                        // Run lengths are at most 127. The eeprom array must have room for the
                        // whole expanded block, because no bounds check is done here.
                        int numBytes = (Data[idxData] & 0x7F);
                        if (numBytes == 0)
                        {
                            //-- we will do NOT write the data byte
                            break;
                        }

                        for (int i = 0; i < numBytes; i++)
                            eeprom[curEPPosition++] = AddVal;
                    }
                    else
                        eeprom[curEPPosition++] = Data[idxData];
                }
            }

            return true;
        }

        // --------------------------------------------------------------
        /// <summary>
        /// SANSICOM simply handle all data bytes until DataSizeUncompressed
        /// </summary>
        private bool HandleSansicomToEEProm(byte[] eeprom, ref int curEPPosition)
        {
            for (int idxData = 0; idxData < DataSizeUncompressed; idxData++)
            {
                // Bytes beyond the end of the image are dropped and only logged.
                if (curEPPosition < eeprom.Length)
                    eeprom[ curEPPosition++ ] = Data[ idxData ];
                else
                    Debug.WriteLine ( "Versacom-SansicomToEEProm: block contains too much data" );
            }

            return true;
        }


        // --------------------------------------------------------------
        public void Dump()
        {
            // The output is the code bytes followed by the data bytes, in hex.
            Debug.WriteLine ("FREVersacom Dump Block ID=" + ID + ":" + BitConverter.ToString(Code) + "-" + BitConverter.ToString(Data));
        }
    }
}
