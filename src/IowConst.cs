/*
 * Holds the USB vendor and product ids, interface numbers and report ids that the library compares
 * against. IOWarrior.addInterface treats INTERFACE_0 as the IO interface and any other number as
 * special mode, and it picks report sizes by product.
 */
namespace org.pritevo.csiow
{
	/// <summary>
	/// Vendor and product ids, interface numbers and report ids of the boards.
	/// </summary>
	sealed class IowConst
	{
		internal const int VENDOR_ID=0x07C0;
		internal const int IOWARRIOR_40=0x1500;
		internal const int IOWARRIOR_24=0x1501;
		internal const int IOWARRIOR_56=0x1503;
		internal const int IOWARRIOR_28=0x1504;
		internal const int IOWARRIOR_USB_EX=0x1511;
		internal const int IOWARRIOR_100=0x1512;
		internal const int INTERFACE_0=0;
		internal const int INTERFACE_1=1;
		/// <summary>
		/// Id 0x00 selects IO mode, which write() sends to interface 0; the ids of one mode, such
		/// as the three IIC ids, map to the same IowSpecialMode.
		/// </summary>
		internal const byte REPORT_ID_IO=0x00;
		internal const byte REPORT_ID_IIC_START=0x01;
		internal const byte REPORT_ID_IIC_READ=0x02;
		internal const byte REPORT_ID_IIC_WRITE=0x03;
		internal const byte REPORT_ID_LCD_START=0x04;
		internal const byte REPORT_ID_LCD_COMMAND=0x05;
		internal const byte REPORT_ID_LCD_DATA=0x06;
		internal const byte REPORT_ID_SPI_START=0x08;
		internal const byte REPORT_ID_SPI_READ_WRITE=0x09;
		internal const byte REPORT_ID_RC5=0x0C;
		internal const byte REPORT_ID_LED_MATRIX_START=0x14;
		internal const byte REPORT_ID_LED_MATRIX_DATA=0x15;
		internal const byte REPORT_ID_SWITCH_MATRIX_START=0x18;
		internal const byte REPORT_ID_SWITCH_MATRIX_DATA=0x19;
		internal const byte REPORT_ID_SWITCH_MATRIX_PIN_STATUS=0x1A;
		internal const byte REPORT_ID_PIN_STATUS=0xFF;

		IowConst()
		{
		}
	}
}
