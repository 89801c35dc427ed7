/*
 * Carries two kinds of browser notification as immutable event arguments. One records whether a
 * page is loading and whether back and forward navigation are possible, and the other carries a
 * single status string; every value is fixed at construction.
 */
using System;
using Xilium.CefGlue;

namespace XBook.Browser
{
	public sealed class LoadingStateChangedEventArgs : EventArgs
	{
		private readonly bool _isLoading;
		private readonly bool _canGoBack;
		private readonly bool _canGoForward;

		public LoadingStateChangedEventArgs(bool isLoading, bool canGoBack, bool canGoForward)
		{
			_isLoading = isLoading;
			_canGoBack = canGoBack;
			_canGoForward = canGoForward;
		}

		public bool Loading { get { return _isLoading; } }
		public bool CanGoBack { get { return _canGoBack; } }
		public bool CanGoForward { get { return _canGoForward; } }
	}

	public sealed class StatusMessageEventArgs : EventArgs
	{
		private readonly string _value;

		public StatusMessageEventArgs(string value)
		{
			_value = value;
		}

		public string Value { get { return _value; } }
	}


}
