/*
 * Names five kinds of parser-table helper entries, each pinned to an explicit integer value.
 */
using System.Resources;
using System.Security.Permissions;
using jallaTia.devCC.Runtime.ParserHelpers;
using jallaTia.devCC.Runtime.LexerHelpers;

namespace jallaTia.devCC.Runtime.ParserHelpers {
	internal enum ConflictHelperType 
	{
		Shift = 0,
		Reduce = 1,
		ErrorToken = 2,
		Conflict = 3,
		TokenSelect = 4,
	}
}
