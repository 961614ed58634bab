/*
 * Subclass of NSApplication registered under the class name that the Mac startup code sends
 * sharedApplication to, which makes it the app's shared instance. It applies only the first main
 * menu assignment. It routes Command-key edit shortcuts in panel windows to the responder chain
 * and exposes a flag that is set while SendEvent runs. It forwards About, Help and upgrade actions
 * to the shared application instance.
 */
using System;
using System.Runtime;
using System.Runtime.CompilerServices;
using AppKit;
using Foundation;
using ObjCRuntime;
using Skybound.ApplicationServices;
using Skybound.Stylizer.UI;

namespace Skybound.Stylizer.Mac {
	// to fix bugs and improve control over application
	[Register("StylizerNSApplication")]
	public class StylizerNSApplication : NSApplication {
		
		/// <summary>
		/// Counts MainMenu assignments; only the first one, made while count is 0, reaches the
		/// base, and all later ones are ignored.
		/// </summary>
		int count = 0;
		bool _IsHandlingSendEvent;

		public StylizerNSApplication (IntPtr handle) : base(handle) {}

		[Export ("initWithCoder:")]
		public StylizerNSApplication(NSCoder coder) : base (coder) {}
		
		public override NSMenu MainMenu {
			get { return base.MainMenu; }
			set {
				if (count++ == 0)
					base.MainMenu = value;
			}
		}
		
		public override void SendEvent(NSEvent theEvent) {
			// The previous value is restored in finally, so nested SendEvent calls and exceptions
			// leave the flag as the caller set it.
			bool lastHandling = _IsHandlingSendEvent;
			_IsHandlingSendEvent = true;
			// intercept standard edit commands for panel windows
			try {
				if (theEvent.Type == NSEventType.KeyDown && KeyWindow is NSPanel) {
					// The mask keeps only the device-independent modifier bits, and equality
					// requires Command alone, so Command+Option+C does not match.
					if (((long)theEvent.ModifierFlags & 0xffff0000L) == (long)NSEventModifierMask.CommandKeyMask) {
						switch (theEvent.CharactersIgnoringModifiers) {
							case "x":
								// A null target sends the action to the first responder; only a
								// handled action returns early, otherwise the key goes on to
								// base.SendEvent.
								if (SendAction(new Selector("cut:"), null, this)) return;
								break;
							case "c":
								if (SendAction(new Selector("copy:"), null, this)) return;
								break;
							case "v":
								if (SendAction(new Selector("paste:"), null, this)) return;
								break;
							case "a":
								if (SendAction(new Selector("selectAll:"), null, this)) return;
								break;
							case "z":
								if (SendAction(new Selector("undo:"), null, this)) return;
								break;
						}
					} else if (((long)theEvent.ModifierFlags & 0xffff0000L) == (long)(NSEventModifierMask.CommandKeyMask | NSEventModifierMask.ShiftKeyMask) && theEvent.CharactersIgnoringModifiers == "Z") {
						// redo command + shift + "Z"
						if (SendAction(new Selector ("redo:"), null, this)) return;
					}
				}
			
				base.SendEvent(theEvent);
			} finally {
				_IsHandlingSendEvent = lastHandling;
			}
		}
		
		public override NSObject ValidRequestorForSendType(string sendType, string returnType) {
			// Null types are replaced by empty strings before the call reaches the base.
			return base.ValidRequestorForSendType(sendType ?? string.Empty, returnType ?? string.Empty);
		}
		
		/// <summary>
		/// Exported so Objective-C code can read and set the flag by selector.
		/// </summary>
		[Export("isHandlingSendEvent")]
		public bool IsHandlingSendEvent() {
			return _IsHandlingSendEvent;
		}
		
		[Export("setHandlingSendEvent:")]
		public void IsHandlingSendEvent(bool handlingSendEvent) {
			_IsHandlingSendEvent = handlingSendEvent;
		}
		
		[Export("orderFrontStandardAboutPanelWithOptions:")]
		public virtual void OrderFrontStandardAboutPanelWithOptions(NSDictionary optionsDictionary) {
			
			StylizerApplication.Instance.ShowAbout();
			
		}
		
		[Export("showHelp:")]
		public virtual async void ShowHelp(NSObject sender) {
			
			await StylizerApplication.Instance.OpenOnlineHelp();
			
		}

		[Export("orderUpgrade:")]
		public async void OrderUpgrade(NSObject sender) {
			await StylizerApplication.Instance.OrderUpgradeAsync();
		}

	}

}
