/*
 * Checks how ErrorHandler reads Windows Update HRESULTs: ExtractCOMException cuts the hex code out
 * of an exception message, and ErrorLookup turns that code into text.
 */
using System;
using System.Runtime.InteropServices;
using dradaria.agent.module.PatchMonitoringModule;
using Xunit;

namespace PatchMonitoringModule.Tests
{
	public class ErrorHandlerTests
	{
		[Fact]
		public void LookupPrefersTheDescriptionThenTheCodeName()
		{
			Assert.Equal("0x8024402C", ErrorHandler.ExtractCOMException("Exception from HRESULT: 0x8024402C"));
			Assert.Equal(string.Empty, ErrorHandler.ExtractCOMException("Access denied"));
			Assert.Equal("The proxy server or the target server name cannot be resolved.", ErrorHandler.ErrorLookup(new COMException("Exception from HRESULT: 0x8024402C")));
			Assert.Equal("WU_E_UNEXPECTED", ErrorHandler.ErrorLookup("Exception from HRESULT: 0x80240FFF"));
			// A well-formed code with neither a description nor a name gives null, not an empty
			// string.
			Assert.Null(ErrorHandler.ErrorLookup("Exception from HRESULT: 0x80000000"));
		}
	}
}
