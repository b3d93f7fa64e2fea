/*
 * Mirrors a fixed-layout PLC property header as a sequential, 8-byte-packed structure with ANSI
 * strings. load copies raw bytes into this object's fields through a pinned buffer, and save does
 * the reverse into a new array. Both use Marshal.SizeOf, so the byte image is exactly the
 * marshaled size of the fields in declaration order.
 */
using System;
using System.Runtime.InteropServices;

namespace MotionController.firmware {
    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi, Pack=8)]
    public class PLCProp {
        public const int PLC_NAME_LEN = 30;
        public const int PLC_SOFTVER_LEN = 16;
        public const int PLC_RESERVE_BYTE = 8;
        public const int PLC_RESERVE_DWORD = 3;
        public UInt16 file_size;
        public UInt16 plc_model;
        public UInt16	hw_fw_ver;
        /// <summary>
        /// The name occupies 30 bytes; ByValTStr keeps room for the terminating null, so at most 29
        /// characters survive marshaling.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst=PLC_NAME_LEN)]
        public String name;
        public UInt16	software_ver;
        public Byte	x_num;
        public Byte	y_num;
        public UInt16	tg_num;
        public Byte	hsc_num;
        public Byte	pls_num;
        public Byte	uart_num;
        public Byte	can_num;
        public Byte	eth_num;
        public Byte	extint_num;
        public Byte	timer_num;
        public Byte	soft_elem_num;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst=PLC_RESERVE_BYTE)]
        public Byte[] ReservedBytes;
        public UInt16	inst_num;

        public UInt32	user_header_ver;
        public UInt32	user_prog_start;
        public UInt32	user_prog_size;
        public UInt32	user_global_start;
        public UInt32	user_global_size;
        public UInt32	Object_file_size;
        public UInt32	functbl_file_size;
        public UInt32	plc_param_size;
        /// <summary>
        /// Holds 4*3 = 12 UInt32 values, i.e. 48 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst=4*PLC_RESERVE_DWORD)]
        public UInt32[] ReservedDwords;

        public PLCProp() {
        }
        public bool load(Byte[] buf) {
            // Shorter buffers are rejected with false; longer buffers are accepted and only their
            // leading bytes are read.
            if (buf == null || buf.Length < Marshal.SizeOf(this)) {
                return false;
            }
            // Pinning keeps the array from moving while PtrToStructure reads from its address.
            GCHandle gcHandle = GCHandle.Alloc(buf, GCHandleType.Pinned);
            Marshal.PtrToStructure(gcHandle.AddrOfPinnedObject(), this);
            gcHandle.Free();
            return true;
        }
        public Byte[] save() {
            int buflen = Marshal.SizeOf(this);
            Byte[] bytebuffer = new Byte[buflen];

            GCHandle gcHandle = GCHandle.Alloc(bytebuffer, GCHandleType.Pinned);
            // false is passed because the target array is freshly allocated and holds no previous
            // structure to release.
            Marshal.StructureToPtr(this, gcHandle.AddrOfPinnedObject(), false);
            gcHandle.Free();
            return bytebuffer;
        }
    }
} // namespace
