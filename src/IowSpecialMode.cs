/*
 * Fixed set of device modes, each owning the report IDs that belong to it, the first of which is
 * the one used to enable the mode. getByReportId maps any report ID back to its mode instance, and
 * isSupportedId checks whether an ID belongs to a mode. Instances are created only by the static
 * fields, so comparing references is enough for equality.
 */
namespace org.pritevo.csiow
{
	/// <summary>
	/// This is where you can get your different device modes from.
	/// IowSpecialMode.PIN_STATUS is just the "normal" mode. Some devices support special modes, 
	/// like IIC or LED_MATRIX, which is not available in IO mode.
	/// </summary>
	public sealed class IowSpecialMode
	{
		public static readonly IowSpecialMode IO=new IowSpecialMode(IowConst.REPORT_ID_IO,"IO");
		public static readonly IowSpecialMode IIC=new IowSpecialMode(IowConst.REPORT_ID_IIC_START,"IIC");
		public static readonly IowSpecialMode LCD=new IowSpecialMode(IowConst.REPORT_ID_LCD_START,"LCD");
		public static readonly IowSpecialMode SPI=new IowSpecialMode(IowConst.REPORT_ID_SPI_START,"SPI");
		public static readonly IowSpecialMode RC5=new IowSpecialMode(IowConst.REPORT_ID_RC5,"RC5");
		public static readonly IowSpecialMode LED_MATRIX=new IowSpecialMode(IowConst.REPORT_ID_LED_MATRIX_START,"Led-Matrix");
		public static readonly IowSpecialMode SWITCH_MATRIX=new IowSpecialMode(IowConst.REPORT_ID_SWITCH_MATRIX_START,"Switch-Matrix");
		public static readonly IowSpecialMode PIN_STATUS=new IowSpecialMode(IowConst.REPORT_ID_PIN_STATUS,"IO-Status");
		
		/// <summary>
		/// Index 0 holds the enabling ID returned by GetHashCode and getEnableReportId; the other
		/// entries are further IDs accepted by isSupportedId.
		/// </summary>
		private byte[] reportIds;
		private string name;
		/// <summary>
		/// The branch chosen by modeId fixes the ID list: REPORT_ID_SPI_START, for example, yields
		/// two IDs, the start ID followed by REPORT_ID_SPI_READ_WRITE.
		/// </summary>
		private IowSpecialMode(byte modeId, string name)
		{
			if(modeId==IowConst.REPORT_ID_IO)
			{
				reportIds=new byte[1];
				reportIds[0]=IowConst.REPORT_ID_IO;
			}
			else if(modeId==IowConst.REPORT_ID_IIC_START)
			{
				reportIds=new byte[3];
				reportIds[0]=IowConst.REPORT_ID_IIC_START;
				reportIds[1]=IowConst.REPORT_ID_IIC_READ;
				reportIds[2]=IowConst.REPORT_ID_IIC_WRITE;
			}
			else if(modeId==IowConst.REPORT_ID_LCD_START)
			{
				reportIds=new byte[3];
				reportIds[0]=IowConst.REPORT_ID_LCD_START;
				reportIds[1]=IowConst.REPORT_ID_LCD_COMMAND;
				reportIds[2]=IowConst.REPORT_ID_LCD_DATA;
			}
			else if(modeId==IowConst.REPORT_ID_SPI_START)
			{
				reportIds=new byte[2];
				reportIds[0]=IowConst.REPORT_ID_SPI_START;
				reportIds[1]=IowConst.REPORT_ID_SPI_READ_WRITE;
			}
			else if(modeId==IowConst.REPORT_ID_RC5)
			{
				reportIds=new byte[1];
				reportIds[0]=IowConst.REPORT_ID_RC5;
			}
			else if(modeId==IowConst.REPORT_ID_LED_MATRIX_START)
			{
				reportIds=new byte[2];
				reportIds[0]=IowConst.REPORT_ID_LED_MATRIX_START;
				reportIds[1]=IowConst.REPORT_ID_LED_MATRIX_DATA;
			}
			else if(modeId==IowConst.REPORT_ID_SWITCH_MATRIX_START)
			{
				reportIds=new byte[3];
				reportIds[0]=IowConst.REPORT_ID_SWITCH_MATRIX_START;
				reportIds[1]=IowConst.REPORT_ID_SWITCH_MATRIX_DATA;
				reportIds[2]=IowConst.REPORT_ID_SWITCH_MATRIX_PIN_STATUS;
			}
			else if(modeId==IowConst.REPORT_ID_PIN_STATUS)
			{
				reportIds=new byte[1];
				reportIds[0]=IowConst.REPORT_ID_PIN_STATUS;
			}
			this.name=name;
		}
		/// <summary>
		/// The hash is the enabling ID, which agrees with reference equality since each mode has a
		/// single instance.
		/// </summary>
		public override int GetHashCode()
		{
			return reportIds[0];
		}
		public override bool Equals(object o)
		{
			IowSpecialMode mode=o as IowSpecialMode;
			// Reference comparison; null or an object of any other type yields false.
			return this==mode;
		}
		/// <summary>
		/// Every ID of a mode maps to the same instance, so REPORT_ID_LCD_DATA returns LCD; unknown
		/// IDs return null, which IowReport.getSpecialMode hands on to its caller.
		/// </summary>
		public static IowSpecialMode getByReportId(byte id)
		{
			switch(id)
			{
				case IowConst.REPORT_ID_IO:
					return IO;
				case IowConst.REPORT_ID_IIC_START:
				case IowConst.REPORT_ID_IIC_READ:
				case IowConst.REPORT_ID_IIC_WRITE:
					return IIC;
				case IowConst.REPORT_ID_LCD_START:
				case IowConst.REPORT_ID_LCD_COMMAND:
				case IowConst.REPORT_ID_LCD_DATA:
					return LCD;
				case IowConst.REPORT_ID_SPI_START:
				case IowConst.REPORT_ID_SPI_READ_WRITE:
					return SPI;
				case IowConst.REPORT_ID_RC5:
					return RC5;
				case IowConst.REPORT_ID_LED_MATRIX_START:
				case IowConst.REPORT_ID_LED_MATRIX_DATA:
					return LED_MATRIX;
				case IowConst.REPORT_ID_SWITCH_MATRIX_START:
				case IowConst.REPORT_ID_SWITCH_MATRIX_DATA:
				case IowConst.REPORT_ID_SWITCH_MATRIX_PIN_STATUS:
					return SWITCH_MATRIX;
				case IowConst.REPORT_ID_PIN_STATUS:
					return PIN_STATUS;
			}
			//invalid
			return null;
		}
		/// <summary>
		/// Linear scan over at most three IDs; for IIC the start, read and write IDs all return
		/// true.
		/// </summary>
		public bool isSupportedId(byte id)
		{
			for(int i=0;i<reportIds.Length;i++)
			{
				if(reportIds[i]==id)
					return true;
			}
			return false;
		}
		/// <summary>
		/// Returns the first ID of the list, the one the constructor was given.
		/// </summary>
		public byte getEnableReportId()
		{
			return reportIds[0];
		}
		public override string ToString()
		{
			return name;
		}
	}
}
