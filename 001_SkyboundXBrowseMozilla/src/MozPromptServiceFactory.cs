/*
 * Registers one shared factory under two XPCOM contract IDs, once, guarded by a static flag, so
 * Mozilla's prompt requests reach MozPromptService. Requests for the authentication prompt
 * interfaces are forwarded to the password manager's factory, and on success the requesting window
 * is kept in CurrentParent.
 */
using System;
using Skybound.XBrowse.Mozilla.XpcomInterop;

namespace Skybound.XBrowse.Mozilla
{
	internal class MozPromptServiceFactory : nsIFactory, nsIPromptFactory
	{
		private static bool _IsRegistered;

		public static void Register()
		{
			if (_IsRegistered)
				return;

			var factory = new MozPromptServiceFactory();
			Xpcom.RegisterFactory(
				new Guid("8E4AABE2-B832-4cff-B213-2174DE2B818D"),
				"Skybound.XBrowse.Mozilla.MozPromptServiceFactory1",
				"@mozilla.org/prompter;1",
				factory);
			Xpcom.RegisterFactory(
				new Guid("04BB5FB8-5A94-4842-831B-5B6DA59CFD05"),
				"Skybound.XBrowse.Mozilla.MozPromptServiceFactory2",
				"@mozilla.org/embedcomp/prompt-service;1",
				factory);
			_IsRegistered = true;
		}

		void nsIFactory.CreateInstance(nsISupports aOuter, ref Guid iid, out IntPtr result)
		{
			// A request for nsIPromptFactory returns this factory itself; any other interface gets
			// a new MozPromptService with no parent window.
			object instance = (iid == typeof(nsIPromptFactory).GUID) ? (object)this : (object)new MozPromptService(null);
			result = Xpcom.QueryNativeInterface(instance, iid);
		}

		void nsIFactory.LockFactory(bool @lock)
		{
			// no-op
		}

		int nsIPromptFactory.GetPrompt(mozIDOMWindowProxy aParent, ref Guid iid, out IntPtr result)
		{
			if (iid == typeof(nsIAuthPrompt).GUID ||
				iid == typeof(nsIAuthPrompt2).GUID)
			{
				// use the "authentication" prompt factory
				int hr = Xpcom.GetService<nsIPromptFactory>("@mozilla.org/passwordmanager/authpromptfactory;1")
					.GetPrompt(null, ref iid, out result);
				// CurrentParent changes only when the forwarded call returns 0, so a failed
				// request leaves the previous window in place.
				if (hr == 0)
					CurrentParent = aParent;

				return hr;
			}
			else
			{
				// use the "standard" prompt factory
			
				return Xpcom.QueryNativeInterface(new MozPromptService(aParent), iid, out result);
			}
		}

		public static mozIDOMWindowProxy CurrentParent
		{
			get;
			private set;
		}
	}
}
