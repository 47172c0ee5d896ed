/*
 * Checks IowDeviceFilter, IowReport, IowSpecialMode and IowError with no board involved.
 */
using System;
using Xunit;
using org.pritevo.csiow;

public class FilterTests
{
	[Fact]
	public void emptyFilterAcceptsAll()
	{
		Assert.True(new IowDeviceFilter().accept(0x1234, 7));
	}

	[Fact]
	public void serialZeroMatchesAnySerialOfItsProduct()
	{
		IowDeviceFilter filter=new IowDeviceFilter();
		// Adding a product alone accepts any serial of that product and rejects every other
		// product.
		filter.addProduct(0x1500);
		Assert.True(filter.accept(0x1500, 0x1A2B));
		Assert.False(filter.accept(0x1501, 0x1A2B));
	}

	[Fact]
	public void setSerialMatchesOnlyItself()
	{
		IowDeviceFilter filter=new IowDeviceFilter();
		filter.add(0x1501, 0x0C);
		Assert.True(filter.accept(0x1501, 0x0C));
		Assert.False(filter.accept(0x1501, 0x0D));
	}

	[Fact]
	public void unknownProductThrowsAndLeavesFilterUnchanged()
	{
		IowDeviceFilter filter=new IowDeviceFilter();
		// 0x1504 is IOWARRIOR_28. After the throw the filter is still empty, so it still accepts
		// other boards.
		Assert.Throws<ArgumentException>(() => filter.add(0x1504, 1));
		Assert.True(filter.accept(0x1503, 9));
	}
}

public class ReportTests
{
	[Fact]
	public void constructorsCopyAtMostTheirPayload()
	{
		// Fills the bytes with 1 to 70, so each value shows its position: raw[i] is i+1.
		byte[] raw=new byte[70];
		for(int i=0;i<raw.Length;i++)
			raw[i]=(byte)(i+1);
		IowReport fromRaw=new IowReport(raw);
		// Without an id, the report keeps the first 64 bytes, so index 63 holds raw[63], which is
		// 64.
		Assert.Equal(63, fromRaw[62]);
		Assert.Equal(64, fromRaw[63]);
		IowReport withId=new IowReport(0x02, raw);
		Assert.Equal(0x02, withId.getReportId());
		// With an id, the payload starts at index 1, so index 62 holds raw[61], which is 62.
		Assert.Equal(62, withId[62]);
		Assert.Equal(63, withId[63]);
		IowReport copy=new IowReport(fromRaw);
		Assert.Equal(fromRaw, copy);
		copy[1]=0;
		// The copy owns its own bytes: changing it leaves fromRaw as it was.
		Assert.NotEqual(fromRaw, copy);
		Assert.Throws<IndexOutOfRangeException>(() => copy[64]);
	}

	[Fact]
	public void getReportDataFillsTheCallersBufferOrReturnsAFullCopy()
	{
		IowReport report=new IowReport(0x00, new byte[] { 0xAA, 0xBB, 0xCC });
		// A null buffer returns a new 64-byte array.
		Assert.Equal(64, report.getReportData(null).Length);
		byte[] buffer=new byte[3];
		Assert.Same(buffer, report.getReportData(buffer));
		// A 3-byte buffer takes the id and the first two payload bytes.
		Assert.Equal(new byte[] { 0x00, 0xAA, 0xBB }, buffer);
		report[63]=0xDD;
		Assert.Equal(0xDD, report.getReportData(new byte[64])[63]);
	}
}

public class SpecialModeTests
{
	[Fact]
	public void getByReportIdMapsEveryIdOfAMode()
	{
		Assert.Same(IowSpecialMode.IIC, IowSpecialMode.getByReportId(0x01));
		Assert.Same(IowSpecialMode.IIC, IowSpecialMode.getByReportId(0x02));
		Assert.Same(IowSpecialMode.IIC, IowSpecialMode.getByReportId(0x03));
		Assert.Same(IowSpecialMode.IO, IowSpecialMode.getByReportId(0x00));
		// 0x07 belongs to no mode, the same id that write() rejects as WRITE_UNSUPPORTED_MODE.
		Assert.Null(IowSpecialMode.getByReportId(0x07));
	}

	[Fact]
	public void isSupportedIdAndEnableId()
	{
		Assert.True(IowSpecialMode.SPI.isSupportedId(0x09));
		Assert.False(IowSpecialMode.SPI.isSupportedId(0x01));
		// A mode's enable id is its START id, here REPORT_ID_LED_MATRIX_START.
		Assert.Equal(0x14, IowSpecialMode.LED_MATRIX.getEnableReportId());
	}
}

public class ErrorTests
{
	[Fact]
	public void textNamesTheNativeCodeOnlyWhenSet()
	{
		Assert.Equal("IowError : OK Operation completed without error", IowError.OK.ToString());
		IowError error=new IowError(IowError.Type.LIB_ERROR, null, "no list", 13);
		// A native code of 13 is appended to the text; the OK text above shows no code.
		Assert.Equal("IowError : Library failure no list (Win32NativeCode=13)", error.ToString());
	}
}
