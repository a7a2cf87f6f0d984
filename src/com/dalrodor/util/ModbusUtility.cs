/*
 * Static Modbus helpers: a table-driven 16-bit CRC and an 8-bit LRC checksum for frames, two ways
 * of mapping a register address to a file number and an offset inside it, and two global settings.
 * bBigEndian is read by responses such as WriteMultipleRegisterResponse to decide whether they
 * reorder their bytes. GetCrc16 refills the 512-byte table on each call before using it, so the
 * table needs no other setup. Both address mappings use windows of 10000 registers, one as a fixed
 * loop constant and the other through usNoOfRegisterPerFile.
 */
using System;

namespace com.dalrodor.util
{
    public static class ModbusUtility
    {
        
        /// <summary>
        /// Two halves of 256 entries: GetCrc16 reads the first half at an index and the second half
        /// at the same index plus 256.
        /// </summary>
        private static byte[] crc_table = new byte[512];

        /// <summary>
        /// Public and writable, so a change here affects every response parsed afterwards on any
        /// thread.
        /// </summary>
        public static bool bBigEndian=true;

        /// <summary>
        /// Default communication type, a plain string value that nothing in this class reads.
        /// </summary>
        public static string strCommunicationType = "TCPIP";

        /// <summary>
        /// Writes every entry with fixed values, so running it again rewrites the same bytes and
        /// leaves the table unchanged.
        /// </summary>
        private static void  FillCrcTable()
        {
            // Entries 0 to 255 form the first half, indexed directly by the byte that GetCrc16
            // computes.
            crc_table[0] = 0;
            crc_table[1] = 0xc1;
            crc_table[2] = 0x81;
            crc_table[3] = 0x40;
            crc_table[4] = 0x01;
            crc_table[5] = 0xc0;
            crc_table[6] = 0x80;
            crc_table[7] = 0x41;
            crc_table[8] = 0x01;
            crc_table[9] = 0xc0;
            crc_table[10] = 0x80;
            crc_table[11] = 0x41;
            crc_table[12] = 0x00;
            crc_table[13] = 0xc1;
            crc_table[14] = 0x81;
            crc_table[15] = 0x40;
            crc_table[16] = 0x01;
            crc_table[17] = 0xc0;
            crc_table[18] = 0x80;
            crc_table[19] = 0x41;
            crc_table[20] = 0x00;
            crc_table[21] = 0xc1;
            crc_table[22] = 0x81;
            crc_table[23] = 0x40;
            crc_table[24] = 0x00;
            crc_table[25] = 0xc1;
            crc_table[26] = 0x81;
            crc_table[27] = 0x40;
            crc_table[28] = 0x01;
            crc_table[29] = 0xc0;
            crc_table[30] = 0x80;
            crc_table[31] = 0x41;
            crc_table[32] = 0x01;
            crc_table[33] = 0xc0;
            crc_table[34] = 0x80;
            crc_table[35] = 0x41;
            crc_table[36] = 0x00;
            crc_table[37] = 0xc1;
            crc_table[38] = 0x81;
            crc_table[39] = 0x40;
            crc_table[40] = 0x00;
            crc_table[41] = 0xc1;
            crc_table[42] = 0x81;
            crc_table[43] = 0x40;
            crc_table[44] = 0x01;
            crc_table[45] = 0xc0;
            crc_table[46] = 0x80;
            crc_table[47] = 0x41;
            crc_table[48] = 0x00;
            crc_table[49] = 0xc1;
            crc_table[50] = 0x81;
            crc_table[51] = 0x40;
            crc_table[52] = 0x01;
            crc_table[53] = 0xc0;
            crc_table[54] = 0x80;
            crc_table[55] = 0x41;
            crc_table[56] = 0x01;
            crc_table[57] = 0xc0;
            crc_table[58] = 0x80;
            crc_table[59] = 0x41;
            crc_table[60] = 0x00;
            crc_table[61] = 0xc1;
            crc_table[62] = 0x81;
            crc_table[63] = 0x40;
            crc_table[64] = 0x01;
            crc_table[65] = 0xc0;
            crc_table[66] = 0x80;
            crc_table[67] = 0x41;
            crc_table[68] = 0x00;
            crc_table[69] = 0xc1;
            crc_table[70] = 0x81;
            crc_table[71] = 0x40;
            crc_table[72] = 0x00;
            crc_table[73] = 0xc1;
            crc_table[74] = 0x81;
            crc_table[75] = 0x40;
            crc_table[76] = 0x01;
            crc_table[77] = 0xc0;
            crc_table[78] = 0x80;
            crc_table[79] = 0x41;
            crc_table[80] = 0x00;
            crc_table[81] = 0xc1;
            crc_table[82] = 0x81;
            crc_table[83] = 0x40;
            crc_table[84] = 0x01;
            crc_table[85] = 0xc0;
            crc_table[86] = 0x80;
            crc_table[87] = 0x41;
            crc_table[88] = 0x01;
            crc_table[89] = 0xc0;
            crc_table[90] = 0x80;
            crc_table[91] = 0x41;
            crc_table[92] = 0x00;
            crc_table[93] = 0xc1;
            crc_table[94] = 0x81;
            crc_table[95] = 0x40;
            crc_table[96] = 0x00;
            crc_table[97] = 0xc1;
            crc_table[98] = 0x81;
            crc_table[99] = 0x40;
            crc_table[100] = 0x01;
            crc_table[101] = 0xc0;
            crc_table[102] = 0x80;
            crc_table[103] = 0x41;
            crc_table[104] = 0x01;
            crc_table[105] = 0xc0;
            crc_table[106] = 0x80;
            crc_table[107] = 0x41;
            crc_table[108] = 0x00;
            crc_table[109] = 0xc1;
            crc_table[110] = 0x81;
            crc_table[111] = 0x40;
            crc_table[112] = 0x01;
            crc_table[113] = 0xc0;
            crc_table[114] = 0x80;
            crc_table[115] = 0x41;
            crc_table[116] = 0x00;
            crc_table[117] = 0xc1;
            crc_table[118] = 0x81;
            crc_table[119] = 0x40;
            crc_table[120] = 0x00;
            crc_table[121] = 0xc1;
            crc_table[122] = 0x81;
            crc_table[123] = 0x40;
            crc_table[124] = 0x01;
            crc_table[125] = 0xc0;
            crc_table[126] = 0x80;
            crc_table[127] = 0x41;
            crc_table[128] = 0x01;
            crc_table[129] = 0xc0;
            crc_table[130] = 0x80;
            crc_table[131] = 0x41;
            crc_table[132] = 0x00;
            crc_table[133] = 0xc1;
            crc_table[134] = 0x81;
            crc_table[135] = 0x40;
            crc_table[136] = 0x00;
            crc_table[137] = 0xc1;
            crc_table[138] = 0x81;
            crc_table[139] = 0x40;
            crc_table[140] = 0x01;
            crc_table[141] = 0xc0;
            crc_table[142] = 0x80;
            crc_table[143] = 0x41;
            crc_table[144] = 0x00;
            crc_table[145] = 0xc1;
            crc_table[146] = 0x81;
            crc_table[147] = 0x40;
            crc_table[148] = 0x01;
            crc_table[149] = 0xc0;
            crc_table[150] = 0x80;
            crc_table[151] = 0x41;
            crc_table[152] = 0x01;
            crc_table[153] = 0xc0;
            crc_table[154] = 0x80;
            crc_table[155] = 0x41;
            crc_table[156] = 0x00;
            crc_table[157] = 0xc1;
            crc_table[158] = 0x81;
            crc_table[159] = 0x40;
            crc_table[160] = 0x00;
            crc_table[161] = 0xc1;
            crc_table[162] = 0x81;
            crc_table[163] = 0x40;
            crc_table[164] = 0x01;
            crc_table[165] = 0xc0;
            crc_table[166] = 0x80;
            crc_table[167] = 0x41;
            crc_table[168] = 0x01;
            crc_table[169] = 0xc0;
            crc_table[170] = 0x80;
            crc_table[171] = 0x41;
            crc_table[172] = 0x00;
            crc_table[173] = 0xc1;
            crc_table[174] = 0x81;
            crc_table[175] = 0x40;
            crc_table[176] = 0x01;
            crc_table[177] = 0xc0;
            crc_table[178] = 0x80;
            crc_table[179] = 0x41;
            crc_table[180] = 0x00;
            crc_table[181] = 0xc1;
            crc_table[182] = 0x81;
            crc_table[183] = 0x40;
            crc_table[184] = 0x00;
            crc_table[185] = 0xc1;
            crc_table[186] = 0x81;
            crc_table[187] = 0x40;
            crc_table[188] = 0x01;
            crc_table[189] = 0xc0;
            crc_table[190] = 0x80;
            crc_table[191] = 0x41;
            crc_table[192] = 0x00;
            crc_table[193] = 0xc1;
            crc_table[194] = 0x81;
            crc_table[195] = 0x40;
            crc_table[196] = 0x01;
            crc_table[197] = 0xc0;
            crc_table[198] = 0x80;
            crc_table[199] = 0x41;
            crc_table[200] = 0x01;
            crc_table[201] = 0xc0;
            crc_table[202] = 0x80;
            crc_table[203] = 0x41;
            crc_table[204] = 0x00;
            crc_table[205] = 0xc1;
            crc_table[206] = 0x81;
            crc_table[207] = 0x40;
            crc_table[208] = 0x01;
            crc_table[209] = 0xc0;
            crc_table[210] = 0x80;
            crc_table[211] = 0x41;
            crc_table[212] = 0x00;
            crc_table[213] = 0xc1;
            crc_table[214] = 0x81;
            crc_table[215] = 0x40;
            crc_table[216] = 0x00;
            crc_table[217] = 0xc1;
            crc_table[218] = 0x81;
            crc_table[219] = 0x40;
            crc_table[220] = 0x01;
            crc_table[221] = 0xc0;
            crc_table[222] = 0x80;
            crc_table[223] = 0x41;
            crc_table[224] = 0x01;
            crc_table[225] = 0xc0;
            crc_table[226] = 0x80;
            crc_table[227] = 0x41;
            crc_table[228] = 0x00;
            crc_table[229] = 0xc1;
            crc_table[230] = 0x81;
            crc_table[231] = 0x40;
            crc_table[232] = 0x00;
            crc_table[233] = 0xc1;
            crc_table[234] = 0x81;
            crc_table[235] = 0x40;
            crc_table[236] = 0x01;
            crc_table[237] = 0xc0;
            crc_table[238] = 0x80;
            crc_table[239] = 0x41;
            crc_table[240] = 0x00;
            crc_table[241] = 0xc1;
            crc_table[242] = 0x81;
            crc_table[243] = 0x40;
            crc_table[244] = 0x01;
            crc_table[245] = 0xc0;
            crc_table[246] = 0x80;
            crc_table[247] = 0x41;
            crc_table[248] = 0x01;
            crc_table[249] = 0xc0;
            crc_table[250] = 0x80;
            crc_table[251] = 0x41;
            crc_table[252] = 0x00;
            crc_table[253] = 0xc1;
            crc_table[254] = 0x81;
            crc_table[255] = 0x40;
            // Entries 256 to 511 form the second half, indexed by the same computed byte plus 256.
            crc_table[256] = 0x00;
            crc_table[257] = 0xc0;
            crc_table[258] = 0xc1;
            crc_table[259] = 0x01;
            crc_table[260] = 0xc3;
            crc_table[261] = 0x03;
            crc_table[262] = 0x02;
            crc_table[263] = 0xc2;
            crc_table[264] = 0xc6;
            crc_table[265] = 0x06;
            crc_table[266] = 0x07;
            crc_table[267] = 0xc7;
            crc_table[268] = 0x05;
            crc_table[269] = 0xc5;
            crc_table[270] = 0xc4;
            crc_table[271] = 0x04;
            crc_table[272] = 0xcc;
            crc_table[273] = 0x0c;
            crc_table[274] = 0x0d;
            crc_table[275] = 0xcd;
            crc_table[276] = 0x0f;
            crc_table[277] = 0xcf;
            crc_table[278] = 0xce;
            crc_table[279] = 0x0e;
            crc_table[280] = 0x0a;
            crc_table[281] = 0xca;
            crc_table[282] = 0xcb;
            crc_table[283] = 0x0b;
            crc_table[284] = 0xc9;
            crc_table[285] = 0x09;
            crc_table[286] = 0x08;
            crc_table[287] = 0xc8;
            crc_table[288] = 0xd8;
            crc_table[289] = 0x18;
            crc_table[290] = 0x19;
            crc_table[291] = 0xd9;
            crc_table[292] = 0x1b;
            crc_table[293] = 0xdb;
            crc_table[294] = 0xda;
            crc_table[295] = 0x1a;
            crc_table[296] = 0x1e;
            crc_table[297] = 0xde;
            crc_table[298] = 0xdf;
            crc_table[299] = 0x1f;
            crc_table[300] = 0xdd;
            crc_table[301] = 0x1d;
            crc_table[302] = 0x1c;
            crc_table[303] = 0xdc;
            crc_table[304] = 0x14;
            crc_table[305] = 0xd4;
            crc_table[306] = 0xd5;
            crc_table[307] = 0x15;
            crc_table[308] = 0xd7;
            crc_table[309] = 0x17;
            crc_table[310] = 0x16;
            crc_table[311] = 0xd6;
            crc_table[312] = 0xd2;
            crc_table[313] = 0x12;
            crc_table[314] = 0x13;
            crc_table[315] = 0xd3;
            crc_table[316] = 0x11;
            crc_table[317] = 0xd1;
            crc_table[318] = 0xd0;
            crc_table[319] = 0x10;
            crc_table[320] = 0xf0;
            crc_table[321] = 0x30;
            crc_table[322] = 0x31;
            crc_table[323] = 0xf1;
            crc_table[324] = 0x33;
            crc_table[325] = 0xf3;
            crc_table[326] = 0xf2;
            crc_table[327] = 0x32;
            crc_table[328] = 0x36;
            crc_table[329] = 0xf6;
            crc_table[330] = 0xf7;
            crc_table[331] = 0x37;
            crc_table[332] = 0xf5;
            crc_table[333] = 0x35;
            crc_table[334] = 0x34;
            crc_table[335] = 0xf4;
            crc_table[336] = 0x3c;
            crc_table[337] = 0xfc;
            crc_table[338] = 0xfd;
            crc_table[339] = 0x3d;
            crc_table[340] = 0xff;
            crc_table[341] = 0x3f;
            crc_table[342] = 0x3e;
            crc_table[343] = 0xfe;
            crc_table[344] = 0xfa;
            crc_table[345] = 0x3a;
            crc_table[346] = 0x3b;
            crc_table[347] = 0xfb;
            crc_table[348] = 0x39;
            crc_table[349] = 0xf9;
            crc_table[350] = 0xf8;
            crc_table[351] = 0x38;
            crc_table[352] = 0x28;
            crc_table[353] = 0xe8;
            crc_table[354] = 0xe9;
            crc_table[355] = 0x29;
            crc_table[356] = 0xeb;
            crc_table[357] = 0x2b;
            crc_table[358] = 0x2a;
            crc_table[359] = 0xea;
            crc_table[360] = 0xee;
            crc_table[361] = 0x2e;
            crc_table[362] = 0x2f;
            crc_table[363] = 0xef;
            crc_table[364] = 0x2d;
            crc_table[365] = 0xed;
            crc_table[366] = 0xec;
            crc_table[367] = 0x2c;
            crc_table[368] = 0xe4;
            crc_table[369] = 0x24;
            crc_table[370] = 0x25;
            crc_table[371] = 0xe5;
            crc_table[372] = 0x27;
            crc_table[373] = 0xe7;
            crc_table[374] = 0xe6;
            crc_table[375] = 0x26;
            crc_table[376] = 0x22;
            crc_table[377] = 0xe2;
            crc_table[378] = 0xe3;
            crc_table[379] = 0x23;
            crc_table[380] = 0xe1;
            crc_table[381] = 0x21;
            crc_table[382] = 0x20;
            crc_table[383] = 0xe0;
            crc_table[384] = 0xa0;
            crc_table[385] = 0x60;
            crc_table[386] = 0x61;
            crc_table[387] = 0xa1;
            crc_table[388] = 0x63;
            crc_table[389] = 0xa3;
            crc_table[390] = 0xa2;
            crc_table[391] = 0x62;
            crc_table[392] = 0x66;
            crc_table[393] = 0xa6;
            crc_table[394] = 0xa7;
            crc_table[395] = 0x67;
            crc_table[396] = 0xa5;
            crc_table[397] = 0x65;
            crc_table[398] = 0x64;
            crc_table[399] = 0xa4;
            crc_table[400] = 0x6c;
            crc_table[401] = 0xac;
            crc_table[402] = 0xad;
            crc_table[403] = 0x6d;
            crc_table[404] = 0xaf;
            crc_table[405] = 0x6f;
            crc_table[406] = 0x6e;
            crc_table[407] = 0xae;
            crc_table[408] = 0xaa;
            crc_table[409] = 0x6a;
            crc_table[410] = 0x6b;
            crc_table[411] = 0xab;
            crc_table[412] = 0x69;
            crc_table[413] = 0xa9;
            crc_table[414] = 0xa8;
            crc_table[415] = 0x68;
            crc_table[416] = 0x78;
            crc_table[417] = 0xb8;
            crc_table[418] = 0xb9;
            crc_table[419] = 0x79;
            crc_table[420] = 0xbb;
            crc_table[421] = 0x7b;
            crc_table[422] = 0x7a;
            crc_table[423] = 0xba;
            crc_table[424] = 0xbe;
            crc_table[425] = 0x7e;
            crc_table[426] = 0x7f;
            crc_table[427] = 0xbf;
            crc_table[428] = 0x7d;
            crc_table[429] = 0xbd;
            crc_table[430] = 0xbc;
            crc_table[431] = 0x7c;
            crc_table[432] = 0xb4;
            crc_table[433] = 0x74;
            crc_table[434] = 0x75;
            crc_table[435] = 0xb5;
            crc_table[436] = 0x77;
            crc_table[437] = 0xb7;
            crc_table[438] = 0xb6;
            crc_table[439] = 0x76;
            crc_table[440] = 0x72;
            crc_table[441] = 0xb2;
            crc_table[442] = 0xb3;
            crc_table[443] = 0x73;
            crc_table[444] = 0xb1;
            crc_table[445] = 0x71;
            crc_table[446] = 0x70;
            crc_table[447] = 0xb0;
            crc_table[448] = 0x50;
            crc_table[449] = 0x90;
            crc_table[450] = 0x91;
            crc_table[451] = 0x51;
            crc_table[452] = 0x93;
            crc_table[453] = 0x53;
            crc_table[454] = 0x52;
            crc_table[455] = 0x92;
            crc_table[456] = 0x96;
            crc_table[457] = 0x56;
            crc_table[458] = 0x57;
            crc_table[459] = 0x97;
            crc_table[460] = 0x55;
            crc_table[461] = 0x95;
            crc_table[462] = 0x94;
            crc_table[463] = 0x54;
            crc_table[464] = 0x9c;
            crc_table[465] = 0x5c;
            crc_table[466] = 0x5d;
            crc_table[467] = 0x9d;
            crc_table[468] = 0x5f;
            crc_table[469] = 0x9f;
            crc_table[470] = 0x9e;
            crc_table[471] = 0x5e;
            crc_table[472] = 0x5a;
            crc_table[473] = 0x9a;
            crc_table[474] = 0x9b;
            crc_table[475] = 0x5b;
            crc_table[476] = 0x99;
            crc_table[477] = 0x59;
            crc_table[478] = 0x58;
            crc_table[479] = 0x98;
            crc_table[480] = 0x88;
            crc_table[481] = 0x48;
            crc_table[482] = 0x49;
            crc_table[483] = 0x89;
            crc_table[484] = 0x4b;
            crc_table[485] = 0x8b;
            crc_table[486] = 0x8a;
            crc_table[487] = 0x4a;
            crc_table[488] = 0x4e;
            crc_table[489] = 0x8e;
            crc_table[490] = 0x8f;
            crc_table[491] = 0x4f;
            crc_table[492] = 0x8d;
            crc_table[493] = 0x4d;
            crc_table[494] = 0x4c;
            crc_table[495] = 0x8c;
            crc_table[496] = 0x44;
            crc_table[497] = 0x84;
            crc_table[498] = 0x85;
            crc_table[499] = 0x45;
            crc_table[500] = 0x87;
            crc_table[501] = 0x47;
            crc_table[502] = 0x46;
            crc_table[503] = 0x86;
            crc_table[504] = 0x82;
            crc_table[505] = 0x42;
            crc_table[506] = 0x43;
            crc_table[507] = 0x83;
            crc_table[508] = 0x41;
            crc_table[509] = 0x81;
            crc_table[510] = 0x80;
            crc_table[511] = 0x40;
        }

        /// <summary>
        /// This method returns the 16 bit crc for the given frame.
        /// </summary>
        /// <param name="modbusframe"></param>
        /// <returns></returns>
        public static int GetCrc16(byte[] modbusframe)
        {
            // Filling the table on every call means even the first call works without separate
            // setup.
            FillCrcTable();
            // Both CRC bytes start at 0xFF, so for an empty frame the loop never runs and the
            // result is 0xFF * 256 + 0xFF = 65535.
            int uchcrchi = 0xff;
            int uchcrclo = 0xff;
            int uindex;
            // Frame bytes are processed in order, and a null frame throws NullReferenceException
            // at Length.
            for (int i = 0; i < modbusframe.Length; i++)
            {
                // The current high byte XOR the next frame byte gives an index from 0 to 255,
                // since both operands are below 256, so the lookups below stay inside each half.
                uindex = uchcrchi ^ modbusframe[i];
                // The new high byte mixes the old low byte with the first-half entry, and the new
                // low byte comes from the second half alone, so the CRC moves on by one byte per
                // frame byte.
                uchcrchi = uchcrclo ^ crc_table[uindex];
                uchcrclo = crc_table[uindex + 256];
            }
            // Joins the high byte as the upper 8 bits and the low byte as the lower 8 bits, giving
            // a value from 0 to 65535. Which byte goes first on the wire is left to the caller.
            return (uchcrchi * 256 + uchcrclo);
        }

        /// <summary>
        /// Method to Calculate Check Sum
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static byte CalculateLrc(byte[] data)
        {
            // The byte sum wraps modulo 256, as C# arithmetic is unchecked by default.
            byte check = 0;
            foreach (byte by in data)
            {
                check += by;
            }
            // Two's complement of the sum: for {0x01, 0x02} the sum is 3, 3 XOR 0xFF is 0xFC and
            // adding 1 gives 0xFD, so sum plus result is 0x100, which is 0 in one byte. For empty
            // data, 0 XOR 0xFF plus 1 is 256, and the cast gives 0.
            check = (byte)((check ^ 0xFF) + 1);
            return check;
        }

        /// <summary>
        /// Window width for GetFileNumber and GetRecordNumber, and setting it to 0 makes both throw
        /// DivideByZeroException. GetFileNoAndOffset keeps its own width of 10000 and does not read
        /// this field.
        /// </summary>
        public static ushort usNoOfRegisterPerFile = 10000;

        /// <summary>
        /// Returns a two-element array: index 0 is the window number counting from 0, and index 1
        /// is the offset inside that window.
        /// </summary>
        public static ushort[] GetFileNoAndOffset(ushort usAddress)
        {
            ushort[] usArriRegFileNoOffset = new ushort[2];
            ushort usCounter = 1;
            // Width of each step, independent of usNoOfRegisterPerFile.
            ushort iBlockAddress = 10000;

            // The first window covers 0 to 9999.
            ushort usLowerBoundary = 00;
            ushort usUpperBoundary = 9999;

            // Counts the windows passed, and the count becomes the file number.
            int iFileCount = 0;
            // Walks window by window until the address falls inside; the last window, from 60000,
            // ends at 65535.
            while (true)
            {

                // For address 25000, [0, 9999] fails, then the window moves to [10000, 19999] with
                // count 1 and to [20000, 29999] with count 2, where it fits, so the result is {2,
                // 5000}.
                if (((usAddress >= usLowerBoundary) && (usAddress <= usUpperBoundary)))
                {
                    break;
                }
                else
                {
                    // The next window starts one past the current upper bound.
                    int iLowerBaseIncreased = usUpperBoundary + usCounter;
                    usLowerBoundary = Convert.ToUInt16(iLowerBaseIncreased);

                    // The upper bound stops at 65535, the last address.
                    int iUpperBoundaryIncreased = usUpperBoundary + iBlockAddress;
                    // After [50000, 59999] the sum 69999 is capped, so the window with count 6 is
                    // [60000, 65535]. Every ushort address therefore falls in one of the seven
                    // windows, which ends the loop, and Convert.ToUInt16 never sees a value above
                    // 65535.
                    usUpperBoundary = Convert.ToUInt16(Math.Min(iUpperBoundaryIncreased, UInt16.MaxValue));

                    iFileCount = iFileCount + 1;
                }
            }
            // Never negative, because the address is at least the lower bound here, and address
            // 65535 gives {6, 5535}.
            int iOffset = usAddress - usLowerBoundary;
            // Cannot overflow, as the offset is at most 9999, or 5535 in the last window.
            ushort usOffset = Convert.ToUInt16(iOffset);
            // The count is at most 6, so it fits a ushort.
            usArriRegFileNoOffset[0] = Convert.ToUInt16(iFileCount);
            usArriRegFileNoOffset[1] = usOffset;
            return usArriRegFileNoOffset;
        }

        public static ushort GetFileNumber(int iRegisterAddress)
        {
            // Integer division: 25000 / 10000 gives file 2, matching GetFileNoAndOffset while the
            // field stays 10000. The quotient is cast to ushort without a range check, so a
            // negative address or a quotient above 65535 wraps.
            ushort usFileNumber = (ushort)(iRegisterAddress / usNoOfRegisterPerFile);

            return usFileNumber;
        }

        public static ushort GetRecordNumber(int iRegisterAddress)
        {
            // The remainder of 25000 % 10000 gives record 5000, the same as the offset from
            // GetFileNoAndOffset. A negative address gives a negative remainder that the ushort
            // cast wraps.
            ushort usRecordNumber = (ushort)(iRegisterAddress % usNoOfRegisterPerFile);

            return usRecordNumber;
        }

    }
}
