/*
 * Keeps process-wide tables that map key equivalents to key bindings, with a visibility per key,
 * and map bindings to names in both directions. The static constructor runs Register on KeyBinding
 * itself, so the defaults declared by KeyEquivalentDefaultAttribute on its fields are loaded
 * before any other member is used. Register feeds SetKeyBinding and SetName, and GetKeyEquivalents
 * reads both key tables together, which is why SetKeyBinding writes or removes them as a pair.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Skybound.Responsive {
	public static class KeyBindingManager {

		static KeyBindingManager() {
			Register(typeof(KeyBinding));
		}

		/// <summary>
		/// One binding per key: a key set twice keeps the last binding, while one binding may own
		/// many keys.
		/// </summary>
		private static Dictionary<KeyEquivalent, KeyBinding> KeyBindings = new Dictionary<KeyEquivalent,KeyBinding>();
		private static Dictionary<KeyBinding, string> KeyBindingToNameMap = new Dictionary<KeyBinding, string>();
		private static Dictionary<string, KeyBinding> NameToKeyBindingMap = new Dictionary<string, KeyBinding>();
		private static Dictionary<KeyEquivalent, KeyEquivalentVisibility> KeyEquivalentVisibilities = new Dictionary<KeyEquivalent, KeyEquivalentVisibility>();
		private static readonly KeyEquivalent[] EmptyKeyEquivalents = new KeyEquivalent[0];

		public static void SetKeyBinding(KeyEquivalent key, KeyBinding keyBinding) {
			SetKeyBinding(key, keyBinding, KeyEquivalentVisibility.Default);
		}
		public static void SetKeyBinding(KeyEquivalent key, KeyBinding keyBinding, KeyEquivalentVisibility visibility) {
			// Assigning KeyBinding.None clears the key instead of storing None, and GetKeyBinding
			// then reports None for it anyway.
			if(keyBinding == KeyBinding.None) {
				KeyBindings.Remove(key);
				KeyEquivalentVisibilities.Remove(key);
			}
			else {
				KeyBindings[key] = keyBinding;
				KeyEquivalentVisibilities[key] = visibility;
			}
		}
		public static KeyBinding GetKeyBinding(KeyEquivalent key) {
			KeyBinding action;
			return KeyBindings.TryGetValue(key, out action) ? action : KeyBinding.None;
		}

		/// <summary>
		/// A null name removes the forward entry and the old name's reverse entry, if that
		/// name still points at this binding.
		/// </summary>
		public static void SetName(KeyBinding keyBinding, string name) {
			if(name == null) {
				string oldName;
				KeyBinding current;
				if(KeyBindingToNameMap.TryGetValue(keyBinding, out oldName) && NameToKeyBindingMap.TryGetValue(oldName, out current) && current == keyBinding)
					NameToKeyBindingMap.Remove(oldName);
				KeyBindingToNameMap.Remove(keyBinding);
			}
			else {
				KeyBindingToNameMap[keyBinding] = name;
				NameToKeyBindingMap[name] = keyBinding;
			}
		}
		public static string GetName(KeyBinding keyBinding) {
			if(keyBinding == KeyBinding.None)
				return null;
			string name;
			// Unnamed bindings fall back to their ToString text, so this returns null only for
			// KeyBinding.None.
			return KeyBindingToNameMap.TryGetValue(keyBinding, out name) ? name : keyBinding.ToString();
		}
		public static KeyBinding GetKeyBinding(string name) {
			if(name == null) return KeyBinding.None;
			KeyBinding action;
			return NameToKeyBindingMap.TryGetValue(name, out action) ? action : KeyBinding.None;
		}

		public static KeyEquivalent[] GetKeyEquivalents(KeyBinding binding, bool includeHidden) {
			List<KeyEquivalent> keys = null;
			foreach(var map in KeyBindings) {
				if(map.Value == binding) {
					KeyEquivalentVisibility visibility;
					// A key with no stored visibility reads as the enum's default value.
					KeyEquivalentVisibilities.TryGetValue(map.Key, out visibility);
					if(includeHidden || visibility != KeyEquivalentVisibility.Hidden) {
						if(keys == null) keys = new List<KeyEquivalent>();
						// Priority keys go to the front, so with several of them the one found
						// last ends up first.
						if(visibility == KeyEquivalentVisibility.Priority) {
							keys.Insert(0, map.Key);
						}
						else {
							keys.Add(map.Key);
						}
					}
				}
			}
			// The shared empty array is returned rather than null when nothing matches.
			return keys != null ? keys.ToArray() : EmptyKeyEquivalents;
		}

		public static void Register(Type keyBindingType) {
			if(keyBindingType == null) throw new ArgumentNullException("keyBindingType");
			var hostType = typeof(KeyBinding);
			foreach(var field in keyBindingType.GetFields()) {
				if(field.FieldType == hostType && field.IsStatic) {
					// Literal fields are enum members or consts and are read with
					// GetRawConstantValue; static readonly fields are read with GetValue.
					if(field.IsInitOnly || field.IsLiteral) { // Constant (enum or readonly)
						foreach(var descriptor in (KeyEquivalentDefaultAttribute[])Attribute.GetCustomAttributes(field, typeof(KeyEquivalentDefaultAttribute))) {
							// Attributes pinned to another platform are skipped; one with no
							// platform applies everywhere.
							if(descriptor.Platform.HasValue && !(descriptor.Platform == Platform.OS))
								continue;
							var value = (KeyBinding)(field.IsLiteral ? field.GetRawConstantValue() : field.GetValue(null));
							SetKeyBinding(descriptor.Shortcut, value, descriptor.Visibility);
							SetName(value, field.Name);
						}
					}
				}
			}
		}
	}

}
