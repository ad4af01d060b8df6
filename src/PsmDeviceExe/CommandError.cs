/*
 * Turns a 32-bit integer status code into one readable line: the code as eight hex digits in
 * brackets, followed by a message. Every non-negative code counts as success and is reported as
 * the entry for zero. Negative codes are looked up in a fixed table keyed by their signed value,
 * and any code missing from that table falls back to a generic system-error text. The table is
 * built again inside each call and nothing is kept between calls, so the single static method
 * needs no setup and no particular call order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PsmDeviceDll
{
	/// <summary>
	/// Static holder with no fields; its only member builds its lookup data locally, so callers
	/// never share mutable state through this class.
	/// </summary>
	static class CommandError
	{

		/// <summary>
		/// Returns the formatted text for one status code and never returns null. For example,
		/// 0x80010004 gives "[0x80010004] Invalid file path.", while 42 gives "[0x00000000] OK"
		/// because positive values collapse to zero before both the lookup and the formatting.
		/// </summary>
		public static string GetString(int code)
		{
            
			string message = "Success.";			
			// Keys are written as unsigned hex literals but stored as signed ints. Values from
			// 0x80000000 upward do not fit in int, so the cast must be wrapped in unchecked to
			// compile; it keeps the same 32 bits, and 0x80010001 becomes -2147418111. A caller
			// passing the int it received therefore matches the entry directly. The collection
			// initializer calls Add for each pair, so a repeated key would throw ArgumentException
			// while the table is being built. That happens above the try block and would escape to
			// the caller on every call, so each new code must be unique. Many codes deliberately
			// share the same text; only the key has to be distinct.
			var errorMessages = new Dictionary<int, string>()
			{
				{ 0x00000000, "OK" },
				{ unchecked((int)(0x80010001)), "Connection with a device has not been established. \nOn Vita, DevAssistant must be running." },
				{ unchecked((int)(0x80010002)), "Incorrect master package." }, 
				{ unchecked((int)(0x80010003)), "Application Name is inaccurate." },
				{ unchecked((int)(0x80010004)), "Invalid file path." },
				{ unchecked((int)(0x80010005)), "Storage cannot be accessed." },
				{ unchecked((int)(0x80010006)), "Device storage capacity shortage." },
				{ unchecked((int)(0x80010007)), "Can not connect to device." },
				{ unchecked((int)(0x80010008)), "Creation of the package went wrong." },
				{ unchecked((int)(0x80010009)), "Connected to device." },
				{ unchecked((int)(0x8001000A)), "Connecting time out." },
				{ unchecked((int)(0x8001000B)), "The target has not started." },
				{ unchecked((int)(0x8001000C)), "Host versions differ." },
				{ unchecked((int)(0x8001000D)), "Target versions differ." },
				{ unchecked((int)(0x8001000E)), "Packet information is inaccurate." },
				{ unchecked((int)(0x8001000F)), "Application has started on a target." },
				{ unchecked((int)(0x80010010)), "PsmDevice process error." },
				{ unchecked((int)(0x80010011)), "PsmDevice option error." },
				{ unchecked((int)(0x80010012)), "Failed to install the PlayStation Mobile Development Assistant." },
				{ unchecked((int)(0x80010013)), "Package file not found" },
				{ unchecked((int)(0x80010101)) , "Directory not found." },
				{ unchecked((int)(0x80010102)) , "Directory hierarchy is too deep."},
				{ unchecked((int)(0x80010103)) , "Directory there is no file."},
				{ unchecked((int)(0x80010104)) , "Only Plain can be specified."},
				{ unchecked((int)(0x80010105)) , "Plain cannot be specified."},
				{ unchecked((int)(0x80010106)) , "The same directory cannot be specified."},
				{ unchecked((int)(0x808F0002)), "System Error." },
				{ unchecked((int)(0x808F0009)), "System Error." },
				{ unchecked((int)(0x808F0015)), "System Error." },
				{ unchecked((int)(0x808F0016)), "System Error." },
				{ unchecked((int)(0x808F0017)), "System Error." },
				{ unchecked((int)(0x808F0018)), "System Error." },
				{ unchecked((int)(0x808F002F)), "System Error." },
				{ unchecked((int)(0x808F008B)), "System Error." },
				{ unchecked((int)(0x808F00C0)), "System Error." },
				{ unchecked((int)(0x808F00C1)), "System Error." },
				{ unchecked((int)(0x808F00C2)), "System Error." },
				{ unchecked((int)(0x808F00C3)), "System Error." },
				{ unchecked((int)(0x808F00C4)), "System Error." },
				{ unchecked((int)(0x808F00C5)), "System Error." },
				{ unchecked((int)(0x808F00C6)), "System Error." },
				{ unchecked((int)(0x808F00C7)), "System Error." },
				{ unchecked((int)(0x808F00C8)), "System Error." },
				{ unchecked((int)(0x808F00C9)), "System Error." },
				{ unchecked((int)(0x808F00CA)), "System Error." },
				{ unchecked((int)(0x808F00CB)), "System Error." },
				{ unchecked((int)(0x808F0302)), "System Error." },
				{ unchecked((int)(0x808F0309)), "System Error." },
				{ unchecked((int)(0x808F0315)), "System Error." },
				{ unchecked((int)(0x808F0316)), "System Error." },
				{ unchecked((int)(0x808F0317)), "System Error." },
				{ unchecked((int)(0x808F0318)), "System Error." },
				{ unchecked((int)(0x808F032F)), "System Error." },
				{ unchecked((int)(0x808F038B)), "System Error." },
				{ unchecked((int)(0x808F0340)), "System Error." },
				{ unchecked((int)(0x808F0341)), "System Error." },
				{ unchecked((int)(0x808F03A0)), "System Error." },
				{ unchecked((int)(0x808F03A1)), "System Error." },
				{ unchecked((int)(0x808F03A2)), "System Error." },
				{ unchecked((int)(0x808F03A3)), "System Error." },
				{ unchecked((int)(0x808F03A4)), "Key mismatch error occurred. Please recreate the key with [Update Device Seed & App Key]." },
				{ unchecked((int)(0x808F03A5)), "System Error." },
				{ unchecked((int)(0x808F03A6)), "System Error." },
				{ unchecked((int)(0x808F03A7)), "System Error." },
				{ unchecked((int)(0x808F03A8)), "System Error." },
				{ unchecked((int)(0x808F03A9)), "System Error." },
				{ unchecked((int)(0x808F03AA)), "System Error." },
				{ unchecked((int)(0x808F03B0)), "System Error." },
				{ unchecked((int)(0x808F03B1)), "System Error." },
				{ unchecked((int)(0x808F03B2)), "System Error." },
				{ unchecked((int)(0x808F03B3)), "System Error." },
				{ unchecked((int)(0x808F03B4)), "System Error." },
				{ unchecked((int)(0x808F03B5)), "System Error." },
				{ unchecked((int)(0x808F03B6)), "System Error." },
				{ unchecked((int)(0x808F03B7)), "System Error." },
				{ unchecked((int)(0x808F03B8)), "System Error." },
				{ unchecked((int)(0x808F03C0)), "System Error." },
				{ unchecked((int)(0x808F03C1)), "System Error." },
				{ unchecked((int)(0x808F03C2)), "System Error." },
				{ unchecked((int)(0x808F03D0)), "System Error." },
				{ unchecked((int)(0x808F03D1)), "System Error." },
				{ unchecked((int)(0x808F1101)), "System Error." },
				{ unchecked((int)(0x808F1102)), "System Error." },
				{ unchecked((int)(0x808F1103)), "System Error." },
				{ unchecked((int)(0x808F1104)), "System Error." },
				{ unchecked((int)(0x808F1105)), "System Error." },
				{ unchecked((int)(0x808F1106)), "System Error." },
				{ unchecked((int)(0x808F1107)), "Entitlement check failed. \nCheck whether you have obtained the publisher license." },
				{ unchecked((int)(0x808F1108)), "Entitlement check failed. \nCheck whether you have obtained the publisher license." },
				{ unchecked((int)(0x808F1109)), "The Publisher Key is already registered." },
				{ unchecked((int)(0x808F110A)), "System Error." },
				{ unchecked((int)(0x808F110B)), "Entitlement check failed. \nCheck whether you have obtained the publisher license or developer license." },
				{ unchecked((int)(0x808F1120)), "System Error." },
				{ unchecked((int)(0x808F1121)), "Connection to the SCE server failed." },
				{ unchecked((int)(0x808F1122)), "Communication with the SCE server failed. \nCheck whether the PC is correctly connected to the network. \n\nWhen executing with a company intranet environment, for example, please check that proxy server settings are correctly made." },
				{ unchecked((int)(0x808F1123)), "Communication with the SCE server failed ." },
				{ unchecked((int)(0x808F1124)), "Required data is missing in the HTTP header returned from the SCE server." },
				{ unchecked((int)(0x808F1125)), "Required data is missing in the HTTP header returned from the SCE server." },
				{ unchecked((int)(0x808F1126)), "Connection to the SCE server failed." },
				{ unchecked((int)(0x808F1127)), "Communication with the SCE server failed." },
				{ unchecked((int)(0x808F1128)), "Communication with the SCE server failed." },
				{ unchecked((int)(0x808F1129)), "Required data is missing in the HTTP header returned from the SCE server." },
				{ unchecked((int)(0x808F112A)), "Required data is missing in the HTTP body returned from the SCE server." },
				{ unchecked((int)(0x808F1130)), "Key mismatch error occurred. Please recreate the key with [Regenerate Keys]." },
				{ unchecked((int)(0x808F1131)), "Key mismatch error occurred. Please recreate the key with [Regenerate Keys]." },
				{ unchecked((int)(0x808F1132)), "System Error." },
				{ unchecked((int)(0x808F1133)), "System Error." },
				{ unchecked((int)(0x808F1134)), "System Error." },
				{ unchecked((int)(0x808F1135)), "System Error." },
				{ unchecked((int)(0x808F1136)), "System Error." },
				{ unchecked((int)(0x808F1137)), "System Error." },
				{ unchecked((int)(0x808F1138)), "System Error." },
				{ unchecked((int)(0x808F1139)), "System Error." },
				{ unchecked((int)(0x808F113A)), "System Error." },
				{ unchecked((int)(0x808F1140)), "Key mismatch error occurred. Please recreate the key with [Regenerate Keys]." },
				{ unchecked((int)(0x808F1141)), "Key mismatch error occurred. Please recreate the key with [Regenerate Keys]." },
				{ unchecked((int)(0x808F1142)), "Key mismatch error occurred. Please recreate the key with [Regenerate Keys]." },
				{ unchecked((int)(0x808F1150)), "Key mismatch error occurred. Please recreate the key with [Regenerate Keys]." },
				{ unchecked((int)(0x808F1151)), "Key mismatch error occurred. Please recreate the key with [Regenerate Keys]." },
				{ unchecked((int)(0x808F1152)), "Key mismatch error occurred. Please recreate the key with [Regenerate Keys]." },
				{ unchecked((int)(0x808F1153)), "Key mismatch error occurred. Please recreate the key with [Regenerate Keys]." },
				{ unchecked((int)(0x808F1154)), "Key mismatch error occurred. Please recreate the key with [Regenerate Keys]." },
				{ unchecked((int)(0x808F1155)), "Key mismatch error occurred. Please recreate the key with [Regenerate Keys]." },
				{ unchecked((int)(0x808F1156)), "Key mismatch error occurred. Please recreate the key with [Regenerate Keys]." },
				{ unchecked((int)(0x808F1157)), "Key mismatch error occurred. Please recreate the key with [Regenerate Keys]." },
				{ unchecked((int)(0x808F1158)), "Key mismatch error occurred. Please recreate the key with [Regenerate Keys]." },
				{ unchecked((int)(0x808F1159)), "Key mismatch error occurred. Please recreate the key with [Regenerate Keys]." },
				{ unchecked((int)(0x808F115A)), "Key mismatch error occurred. Please recreate the key with [Regenerate Keys]." },
				{ unchecked((int)(0x808F1160)), "The service has ended." },
				{ unchecked((int)(0x808F1161)), "The service cannot be used temporarily." },
				{ unchecked((int)(0x808F1162)), "The service is busy." },
				{ unchecked((int)(0x808F1163)), "The service is under maintenance and cannot be used." },
				{ unchecked((int)(0x808F1164)), "System Error." },
				{ unchecked((int)(0x808F1165)), "System Error." },
				{ unchecked((int)(0x808F1166)), "System Error." },
				{ unchecked((int)(0x808F1167)), "System Error." },
				{ unchecked((int)(0x808F1168)), "Invalid user’s credentials.\nCheck Sony Entertainment Network account and password."},
				{ unchecked((int)(0x808F1169)), "System Error." },
				{ unchecked((int)(0x808F116A)), "System Error." },
				{ unchecked((int)(0x808F116B)), "System Error." },
				{ unchecked((int)(0x808F116C)), "System Error." },
				{ unchecked((int)(0x808F116D)), "System Error." },
				{ unchecked((int)(0x808F116E)), "System Error." },
				{ unchecked((int)(0x808F116F)), "The account is invalid." },
				{ unchecked((int)(0x808F1170)), "The account is invalid." },
				{ unchecked((int)(0x808F1171)), "The account is invalid." },
				{ unchecked((int)(0x808F1172)), "The account is invalid." },
				{ unchecked((int)(0x808F1173)), "The account is invalid." },
				{ unchecked((int)(0x808F1174)), "System Error." },
				{ unchecked((int)(0x808F1175)), "System Error." },
				{ unchecked((int)(0x808F1176)), "System Error." },
				{ unchecked((int)(0x808F117F)), "System Error." },
				{ unchecked((int)(0x808F1180)), "System Error." },
				{ unchecked((int)(0x808F1181)), "System Error." },
				{ unchecked((int)(0x808F1182)), "System Error." },
				{ unchecked((int)(0x808F1183)), "System Error." },
				{ unchecked((int)(0x808F1184)), "System Error." },
				{ unchecked((int)(0x808F1185)), "System Error." },
				{ unchecked((int)(0x808F1186)), "System Error." },
				{ unchecked((int)(0x808F1187)), "System Error." },
				{ unchecked((int)(0x808F1188)), "The server is currently under maintenance." },
				{ unchecked((int)(0x808F1189)), "Key mismatch error occurred. Please recreate the key with [Regenerate Keys]." },
				{ unchecked((int)(0x808F118A)), "An error occurred in date settings. \n\nCheck that the date on the PC and on the actual device are not misaligned." },
				{ unchecked((int)(0x808F118B)), "System Error." },
				{ unchecked((int)(0x808F118C)), "System Error." },
				{ unchecked((int)(0x808F118D)), "System Error." },
				{ unchecked((int)(0x808F118E)), "System Error." },
				{ unchecked((int)(0x808F118F)), "System Error." },
				{ unchecked((int)(0x808F1190)), "System Error." },
				{ unchecked((int)(0x808F1191)), "System Error." },
				{ unchecked((int)(0x808F1192)), "System Error." },
				{ unchecked((int)(0x808F11AF)), "System Error." },
				{ unchecked((int)(0x808F11FF)), "System Error." },
			};

            // The guard covers only the lookup below. A code with no entry makes the dictionary
            // indexer throw KeyNotFoundException, and the handler turns that into the generic
            // message rather than letting it reach the caller.
            try
            {
                // Any code whose high bit is clear is treated as success and folded to zero. The
                // zero key therefore covers every positive value, and only negative codes reach
                // the specific entries in the table. Because the parameter itself is overwritten,
                // the formatted output also shows 0x00000000 instead of the value passed in; 5 and
                // 0 both print "[0x00000000] OK".
                if (0 <= code) code = 0;
                // For a negative code this is a plain exact-match lookup. There is no range or
                // prefix matching, so 0x808F03AB, which lies between listed neighbours, is not
                // covered and falls through to the handler. The value 0x808F03A4 resolves to its
                // own key-mismatch text, not to the generic text of the entries around it.
                message = errorMessages[code];
            }
            catch (Exception)
            {
                // Reached for any negative code absent from the table. The unchanged code is still
                // formatted in the result, for example "[0x80019999] System Error.", so the exact
                // value stays visible even without a specific message. This is the same text many
                // listed entries already carry, so the output alone does not show whether a code
                // was listed or unknown.
                message = "System Error.";
            }

			// X8 prints the int's 32 bits as eight upper-case hex digits, using the
			// two's-complement pattern for negative values, so -2147418111 appears as 80010001 and
			// the printed code matches how the table keys are written. Messages containing line
			// breaks are inserted unchanged, so the result can span several lines even though the
			// bracketed code always comes first.
			return string.Format("[0x{0:X8}] {1}", code, message);
		}
	}
}
