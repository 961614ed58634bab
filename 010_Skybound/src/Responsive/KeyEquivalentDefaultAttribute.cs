/*
 * Declares a default shortcut for a static KeyBinding field, optionally limited to one platform
 * and given a visibility; KeyBindingManager.Register reads every instance on each field and
 * applies those matching the current OS. AllowMultiple lets one field carry several shortcuts,
 * such as one per platform or alternate keys.
 */
using System;

namespace Skybound.Responsive {
	[AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
	public sealed class KeyEquivalentDefaultAttribute : Attribute {

		public KeyEquivalentDefaultAttribute(Key key) : this(key, KeyModifiers.None) { }
		public KeyEquivalentDefaultAttribute(Key key, KeyModifiers keyModifiers) {
			Shortcut = new KeyEquivalent(keyModifiers, key);
		}
		public KeyEquivalentDefaultAttribute(Key key, KeyModifiers keyModifiers, PlatformOS platform) {
			Shortcut = new KeyEquivalent(keyModifiers, key);
			Platform = platform;
		}
		public KeyEquivalentDefaultAttribute(Key key, KeyModifiers keyModifiers, KeyEquivalentVisibility visibility) {
			Shortcut = new KeyEquivalent(keyModifiers, key);
			Visibility = visibility;
		}
		public KeyEquivalentDefaultAttribute(Key key, KeyModifiers keyModifiers, PlatformOS platform, KeyEquivalentVisibility visibility) {
			Shortcut = new KeyEquivalent(keyModifiers, key);
			Platform = platform;
			Visibility = visibility;
		}
		public KeyEquivalentDefaultAttribute(char keyChar, KeyModifiers keyModifiers) {
			Shortcut = new KeyEquivalent(keyModifiers, keyChar);
		}
		public KeyEquivalentDefaultAttribute(char keyChar, KeyModifiers keyModifiers, PlatformOS platform) {
			Shortcut = new KeyEquivalent(keyModifiers, keyChar);
			Platform = platform;
		}

		public KeyEquivalent Shortcut { get; private set; }
		/// <summary>
		/// Null means the shortcut applies on every platform.
		/// </summary>
		public PlatformOS? Platform { get; private set; }
		/// <summary>
		/// Constructors that take no visibility leave the enum's default value.
		/// </summary>
		public KeyEquivalentVisibility Visibility { get; private set; }
	}

}
