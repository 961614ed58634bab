namespace Skybound.XBrowse.Mozilla.XpcomInterop
{
	internal sealed class nsIWebBrowserPersistConstants
	{
		/// <summary>
		/// Each flag is a single bit, so flags are combined with bitwise OR. PERSIST_FLAGS_NONE is
		/// 0 and selects no options.
		/// </summary>
		public const int PERSIST_FLAGS_NONE = 0x0;
		public const int PERSIST_FLAGS_FROM_CACHE = 0x1;
		public const int PERSIST_FLAGS_BYPASS_CACHE = 0x2;
		public const int PERSIST_FLAGS_IGNORE_REDIRECTED_DATA = 0x4;
		public const int PERSIST_FLAGS_IGNORE_IFRAMES = 0x8;
		public const int PERSIST_FLAGS_NO_CONVERSION = 0x10;
		public const int PERSIST_FLAGS_REPLACE_EXISTING_FILES = 0x20;
		public const int PERSIST_FLAGS_NO_BASE_TAG_MODIFICATIONS = 0x40;
		public const int PERSIST_FLAGS_FIXUP_ORIGINAL_DOM = 0x80;
		public const int PERSIST_FLAGS_FIXUP_LINKS_TO_DESTINATION = 0x100;
		public const int PERSIST_FLAGS_DONT_FIXUP_LINKS = 0x200;
		public const int PERSIST_FLAGS_SERIALIZE_OUTPUT = 0x400;
		public const int PERSIST_FLAGS_DONT_CHANGE_FILENAMES = 0x800;
		public const int PERSIST_FLAGS_FAIL_ON_BROKEN_LINKS = 0x1000;
		public const int PERSIST_FLAGS_CLEANUP_ON_FAILURE = 0x2000;

		public const int PERSIST_FLAGS_AUTODETECT_APPLY_CONVERSION = 0x4000;
		public const int PERSIST_FLAGS_APPEND_TO_FILE = 0x8000;
		public const int PERSIST_FLAGS_FORCE_ALLOW_COOKIES = 0x00010000;

		// Current state of the instance.
		public const int PERSIST_STATE_READY = 1;
		public const int PERSIST_STATE_SAVING = 2;
		public const int PERSIST_STATE_FINISHED = 3;


		// encode DOM document (or a selection)

		public const int ENCODE_FLAGS_SELECTION_ONLY = 1 << 0;
		public const int ENCODE_FLAGS_FORMATTED = 1 << 1;
		public const int ENCODE_FLAGS_RAW = 1 << 2;
		public const int ENCODE_FLAGS_BODY_ONLY = 1 << 3;
		public const int ENCODE_FLAGS_PREFORMATTED = 1 << 4;
		public const int ENCODE_FLAGS_WRAP = 1 << 5;
		public const int ENCODE_FLAGS_FORMAT_FLOWED = 1 << 6;
		public const int ENCODE_FLAGS_ABSOLUTE_LINKS = 1 << 7;
		public const int ENCODE_FLAGS_ENCODE_W3C_ENTITIES = 1 << 8;
		public const int ENCODE_FLAGS_CR_LINEBREAKS = 1 << 9;
		public const int ENCODE_FLAGS_LF_LINEBREAKS = 1 << 10;
		public const int ENCODE_FLAGS_NOSCRIPT_CONTENT = 1 << 11;
		public const int ENCODE_FLAGS_NOFRAMES_CONTENT = 1 << 12;

		// If ENCODE_FLAGS_ENCODE_ENTITIES is set, all flags except ENTITY_NBSP
		// to 2 characters (&lt;, &gt;, &amp;, &quot;, &nbsp;) and the information
		// about the value of the maximum entity definition is discarded.
		// User can still overrule this by adding some other ENTITY_* flags at the same time.
		public const int ENCODE_FLAGS_ENCODE_BASIC_ENTITIES = 1 << 13;

		// If ENCODE_FLAGS_ENCODE_LATIN1_ENTITIES is set, ISOLat1 characters outside
		// the low-ASCII range are discarded in favor of their numeric (&#160;) or
		// entity references (&nbsp;)
		// User can still overrule this by adding ENTITY_HTML to the flags.
		public const int ENCODE_FLAGS_ENCODE_LATIN1_ENTITIES = 1 << 14;

		// If ENCODE_FLAGS_ENCODE_HTML_ENTITIES is set, all ISO639-1 characters are
		// discarded in favor of their HTML entity references (&copy;, &Alpha;, &forall;).
		// This overrules ENCODE_FLAGS_ENCODE_LATIN1_ENTITIES.
		// User can still overrule this by adding ENTITY_MathML or ENTITY_NBSP to the flags.
		public const int ENCODE_FLAGS_ENCODE_HTML_ENTITIES = 1 << 15;
	}

	internal sealed class nsIContextMenuListener2Constants
	{
		/// <summary>
		/// CONTEXT_NONE is 0, and the other values are distinct bits. Several may be set together,
		/// for example a link on an image gives LINK | IMAGE = 3.
		/// </summary>
		public const int CONTEXT_NONE = 0;
		public const int CONTEXT_LINK = 1 << 0;
		public const int CONTEXT_IMAGE = 1 << 1;
		public const int CONTEXT_DOCUMENT = 1 << 2;
		public const int CONTEXT_TEXT = 1 << 3;
		public const int CONTEXT_INPUT = 1 << 4;
		public const int CONTEXT_BACKGROUND_IMAGE = 1 << 5;
	}
}
