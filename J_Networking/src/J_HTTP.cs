/*
 * Fetches a page body over HTTP with a new HttpClient on each call and returns null when the
 * request throws; failures other than a 404 are printed to this class's debug subsystem.
 */
using System;
using Crestron.SimplSharp;
using Crestron.SimplSharp.Net.Http;
using J_Debug;

namespace J_Networking
{
	public class J_HTTP {
		public static String DebugSystem = "J_HTTP";
		private J_Debugger.J_DebugSystem myDebugger = J_Debugger.CreateSubSystem(DebugSystem);
		public J_HTTP() {
		}

		public String GetPage(String url) {
			String retVal = null;
			myDebugger.PrintLine("To Fetch: " + url);
			try {
				HttpClient client = new HttpClient();
				retVal = client.Get(url);
			} catch (HttpException htex) {
				// A 404 still returns null, but nothing is logged for it.
				if (404 != htex.Response.Code) {
					myDebugger.PrintLine("Exception: " + htex);
				}
			} catch(Exception ex) {
				myDebugger.PrintLine("Exception: " + ex);
			}
			return retVal;
		}
	}
}
