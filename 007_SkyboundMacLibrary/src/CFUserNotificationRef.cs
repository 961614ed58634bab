/*
 * Wraps a Core Foundation user-notification handle in a value type so managed code can create,
 * read, update and cancel a native alert dialog. Create passes a flags word and a dictionary keyed
 * by the static string keys to the native constructor. The handle it returns then feeds
 * ReceiveResponse, GetResponseValue, Update, Cancel or CreateRunLoopSource, and Dispose releases
 * it. The flags word is built by OR-ing one alert level with the bit constants and the per-index
 * helper results. Every allocator argument is IntPtr.Zero, which Core Foundation treats as its
 * default allocator.
 */
using System;
using System.Runtime.InteropServices;

namespace Skybound.MacLibrary
{
    public struct CFUserNotificationRef
    {
        /// <summary>
        /// Alert levels are plain values 0 to 3, so they occupy only the two lowest bits and leave
        /// the higher bits free for the option flags.
        /// </summary>
        public const uint kCFUserNotificationStopAlertLevel = 0;
        public const uint kCFUserNotificationNoteAlertLevel = 1;
        public const uint kCFUserNotificationCautionAlertLevel = 2;
        public const uint kCFUserNotificationPlainAlertLevel = 3;

        /// <summary>
        /// The low bits of the response flags tell which button closed the notification.
        /// </summary>
        public const uint kCFUserNotificationAlternateResponse = 1;

        /// <summary>
        /// Bits 5 and 6 sit above the alert level, so OR-ing them with a level keeps both readable,
        /// e.g. Caution plus radio buttons is 2 | 64 = 66.
        /// </summary>
        public const uint kCFUserNotificationNoDefaultButtonFlag = 1 << 5;
        public const uint kCFUserNotificationUseRadioButtonsFlag = 1 << 6;

        /// <summary>
        /// These keys are looked up by name in the CoreFoundation bundle once, when the struct's
        /// static fields are first initialized; they name the entries of the dictionary given to
        /// Create or Update.
        /// </summary>
        public static readonly CFStringRef kCFUserNotificationIconURLKey = (CFStringRef)Skybound.MacLibrary.CoreServices.StringConstants.GetIntPtr("com.apple.CoreFoundation", "kCFUserNotificationIconURLKey");
        public static readonly CFStringRef kCFUserNotificationSoundURLKey = (CFStringRef)Skybound.MacLibrary.CoreServices.StringConstants.GetIntPtr("com.apple.CoreFoundation", "kCFUserNotificationSoundURLKey");
        public static readonly CFStringRef kCFUserNotificationLocalizationURLKey = (CFStringRef)Skybound.MacLibrary.CoreServices.StringConstants.GetIntPtr("com.apple.CoreFoundation", "kCFUserNotificationLocalizationURLKey");
        public static readonly CFStringRef kCFUserNotificationAlertHeaderKey = (CFStringRef)Skybound.MacLibrary.CoreServices.StringConstants.GetIntPtr("com.apple.CoreFoundation", "kCFUserNotificationAlertHeaderKey");
        public static readonly CFStringRef kCFUserNotificationAlertMessageKey = (CFStringRef)Skybound.MacLibrary.CoreServices.StringConstants.GetIntPtr("com.apple.CoreFoundation", "kCFUserNotificationAlertMessageKey");
        public static readonly CFStringRef kCFUserNotificationDefaultButtonTitleKey = (CFStringRef)Skybound.MacLibrary.CoreServices.StringConstants.GetIntPtr("com.apple.CoreFoundation", "kCFUserNotificationDefaultButtonTitleKey");
        public static readonly CFStringRef kCFUserNotificationAlternateButtonTitleKey = (CFStringRef)Skybound.MacLibrary.CoreServices.StringConstants.GetIntPtr("com.apple.CoreFoundation", "kCFUserNotificationAlternateButtonTitleKey");
        public static readonly CFStringRef kCFUserNotificationOtherButtonTitleKey = (CFStringRef)Skybound.MacLibrary.CoreServices.StringConstants.GetIntPtr("com.apple.CoreFoundation", "kCFUserNotificationOtherButtonTitleKey");
        public static readonly CFStringRef kCFUserNotificationProgressIndicatorValueKey = (CFStringRef)Skybound.MacLibrary.CoreServices.StringConstants.GetIntPtr("com.apple.CoreFoundation", "kCFUserNotificationProgressIndicatorValueKey");
        public static readonly CFStringRef kCFUserNotificationPopUpTitlesKey = (CFStringRef)Skybound.MacLibrary.CoreServices.StringConstants.GetIntPtr("com.apple.CoreFoundation", "kCFUserNotificationPopUpTitlesKey");
        public static readonly CFStringRef kCFUserNotificationTextFieldTitlesKey = (CFStringRef)Skybound.MacLibrary.CoreServices.StringConstants.GetIntPtr("com.apple.CoreFoundation", "kCFUserNotificationTextFieldTitlesKey");
        public static readonly CFStringRef kCFUserNotificationCheckBoxTitlesKey = (CFStringRef)Skybound.MacLibrary.CoreServices.StringConstants.GetIntPtr("com.apple.CoreFoundation", "kCFUserNotificationCheckBoxTitlesKey");
        public static readonly CFStringRef kCFUserNotificationTextFieldValuesKey = (CFStringRef)Skybound.MacLibrary.CoreServices.StringConstants.GetIntPtr("com.apple.CoreFoundation", "kCFUserNotificationTextFieldValuesKey");
        public static readonly CFStringRef kCFUserNotificationPopUpSelectionKey = (CFStringRef)Skybound.MacLibrary.CoreServices.StringConstants.GetIntPtr("com.apple.CoreFoundation", "kCFUserNotificationPopUpSelectionKey");

        /// <summary>
        /// The setter is private, so a handle can only be set through the IntPtr conversion or
        /// cleared by Dispose.
        /// </summary>
        public IntPtr Pointer { get; private set; }

        public static implicit operator CFUserNotificationRef(IntPtr ptr)
        {
            return new CFUserNotificationRef { Pointer = ptr };
        }

        public static implicit operator IntPtr(CFUserNotificationRef cfRef)
        {
            return cfRef.Pointer;
        }

        [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFUserNotificationCreate")]
        private extern static IntPtr CFUserNotificationCreate(IntPtr allocator, CFTimeInterval timeout, IntPtr flags, out int error, IntPtr dictionary);

        /// <summary>
        /// Because this is a struct, clearing Pointer affects only this copy; other copies still
        /// hold the released handle, so exactly one copy should be disposed.
        /// </summary>
        public void Dispose()
        {
            if (this.Pointer != IntPtr.Zero)
            {
                CFType.Release(this.Pointer);
            }
            this.Pointer = IntPtr.Zero;
        }

        public static CFUserNotificationRef Create(CFTimeInterval timeout, uint flags, out int error, CFDictionaryRef dictionary)
        {
            // The flags go through int to IntPtr because the native parameter is pointer-sized;
            // the caller receives the native error code through error.
            return (CFUserNotificationRef)CFUserNotificationCreate(IntPtr.Zero, timeout, new IntPtr((int)flags), out error, (IntPtr)dictionary);
        }

        [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFUserNotificationCancel")]
        private extern static int CFUserNotificationCancel(IntPtr userNotification);

        /// <summary>
        /// The native status is returned unchanged, unlike Update, which reduces it to a bool.
        /// </summary>
        public int Cancel()
        {
            return CFUserNotificationCancel(this.Pointer);
        }

        /// <summary>
        /// Checkbox i maps to bit 8 + i, e.g. i = 0 gives 256 and i = 2 gives 1024; indexes 0 to 7
        /// stay within bits 8 to 15, and larger ones reach the text-field bits.
        /// </summary>
        public static uint CheckBoxCheckedFlag(int i)
        {
            return (uint)(1 << (8 + i));
        }

        /// <summary>
        /// Text field i maps to bit 16 + i, e.g. i = 1 gives 131072; indexes 0 to 7 stay within
        /// bits 16 to 23.
        /// </summary>
        public static uint SecureTextFieldFlag(int i)
        {
            return (uint)(1 << (16 + i));
        }

        public static uint PopUpSelectionFlag(int i)
        {
            // Unlike the two helpers above, this stores the index itself rather than a single bit,
            // so i = 2 gives 2 << 24 = 33554432.
            return (uint)(i << 24);
        }

        [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFUserNotificationCreateRunLoopSource")]
        private extern static IntPtr CFUserNotificationCreateRunLoopSource(IntPtr allocator, IntPtr userNotification, CFUserNotificationCallBack callout, IntPtr order);

        [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFUserNotificationGetResponseValue")]
        private extern static CFStringRef CFUserNotificationGetResponseValue(IntPtr userNotification, IntPtr CFStringRef_key, IntPtr idx);

        [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFUserNotificationReceiveResponse")]
        private extern static int CFUserNotificationReceiveResponse(IntPtr userNotification, CFTimeInterval timeout, out IntPtr responseFlags);

        [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFUserNotificationUpdate")]
        private extern static int CFUserNotificationUpdate(IntPtr userNotification, CFTimeInterval timeout, IntPtr flags, IntPtr CFDictionaryRef_dictionary);

        /// <summary>
        /// The returned run loop source is a raw handle that the caller owns. The callout delegate
        /// is not stored here, so the caller must keep it reachable for as long as the source can
        /// fire.
        /// </summary>
        public IntPtr CreateRunLoopSource(CFUserNotificationCallBack callout, int order)
        {
            return CFUserNotificationCreateRunLoopSource(IntPtr.Zero, this.Pointer, callout, (IntPtr)order);
        }

        /// <summary>
        /// CFUserNotificationGetResponseValue follows the Get rule: the string still belongs to the
        /// notification, so it is read without being released.
        /// </summary>
        public string GetResponseValue(CFStringRef key, int idx)
        {
            // The index is passed as a pointer-sized value to match the native index type, e.g.
            // the text field values key with idx 1 reads the second text field.
            return CFUserNotificationGetResponseValue(this.Pointer, (IntPtr)key, new IntPtr(idx)).ToString();
        }

        public int ReceiveResponse(CFTimeInterval timeout, out int responseFlags)
        {
            IntPtr flags;
            // The native flags come back pointer-sized. ToInt32 then narrows them and throws
            // OverflowException on a 64-bit process if the value does not fit in an int.
            int retval = CFUserNotificationReceiveResponse(this.Pointer, timeout, out flags);
            responseFlags = flags.ToInt32();
            return retval;
        }

        /// <summary>
        /// The native call returns 0 on success.
        /// </summary>
        public bool Update(CFTimeInterval timeout, uint flags, IntPtr CFDictionaryRef_dictionary)
        {
            // Widening through long keeps the unsigned flag value non-negative before it becomes a
            // pointer-sized argument.
            return CFUserNotificationUpdate(this.Pointer, timeout, (IntPtr)(long)flags, CFDictionaryRef_dictionary) == 0;
        }
    }
}
