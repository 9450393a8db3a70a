// Replaces the NetCDFInterop assembly: a P/Invoke layer over the netCDF C library (Debian's libnetcdf19).
// Each member hands the call on to the C function of the same name and returns its status (0 = success).
// Where C takes size_t (lengths, start, count) these members take int; names and text come back as strings.
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace NetCDFInterop
{
	//the nc_type codes of the C library
	public enum NcType
	{
		NC_BYTE = 1,
		NC_CHAR = 2,
		NC_SHORT = 3,
		NC_INT = 4,
		NC_FLOAT = 5,
		NC_DOUBLE = 6,
		NC_INT64 = 10
	}

	public static class NetCDF
	{
		const string Lib = "libnetcdf.so.19";

		[DllImport( Lib )] public static extern int nc_create( string path, int mode, out int ncId );
		[DllImport( Lib )] public static extern int nc_open( string path, int mode, out int ncId );
		[DllImport( Lib )] public static extern int nc_close( int ncId );
		[DllImport( Lib )] public static extern int nc_redef( int ncId );
		[DllImport( Lib )] public static extern int nc_enddef( int ncId );

		[DllImport( Lib )] public static extern int nc_inq_natts( int ncId, out int nbAttribs );
		[DllImport( Lib )] public static extern int nc_inq_ndims( int ncId, out int nbDims );
		[DllImport( Lib )] public static extern int nc_inq_nvars( int ncId, out int nbVars );
		[DllImport( Lib )] public static extern int nc_inq_dimid( int ncId, string name, out int dimId );
		[DllImport( Lib )] public static extern int nc_inq_varid( int ncId, string name, out int varId );
		[DllImport( Lib )] public static extern int nc_inq_vartype( int ncId, int varId, out NcType ncType );
		[DllImport( Lib )] public static extern int nc_inq_varndims( int ncId, int varId, out int nbDims );
		[DllImport( Lib )] public static extern int nc_inq_vardimid( int ncId, int varId, int[] dimIds );
		[DllImport( Lib )] public static extern int nc_inq_varnatts( int ncId, int varId, out int nbAttribs );
		[DllImport( Lib )] public static extern int nc_inq_atttype( int ncId, int varId, string name, out NcType ncType );

		[DllImport( Lib, EntryPoint = "nc_inq_dimlen" )] static extern int inq_dimlen( int ncId, int dimId, out IntPtr length );
		[DllImport( Lib, EntryPoint = "nc_inq_attlen" )] static extern int inq_attlen( int ncId, int varId, string name, out IntPtr length );
		[DllImport( Lib, EntryPoint = "nc_def_dim" )] static extern int def_dim( int ncId, string name, IntPtr length, out int dimId );
		[DllImport( Lib, EntryPoint = "nc_def_var" )] static extern int def_var( int ncId, string name, NcType ncType, int nbDims, int[] dimIds, out int varId );

		public static int nc_inq_dimlen( int ncId, int dimId, out int length )
		{
			IntPtr cLength;
			int status = inq_dimlen( ncId, dimId, out cLength );
			length = ( int )cLength;
			return status;
		}

		public static int nc_inq_attlen( int ncId, int varId, string name, out int length )
		{
			IntPtr cLength;
			int status = inq_attlen( ncId, varId, name, out cLength );
			length = ( int )cLength;
			return status;
		}

		public static int nc_def_dim( int ncId, string name, int length, out int dimId )
		{
			return def_dim( ncId, name, ( IntPtr )length, out dimId );
		}

		/// <summary>
		/// Unlike C nc_def_var, which takes the dimension count as its own argument, this wrapper
		/// takes it from dimIds.Length, so an empty array defines a scalar.
		/// </summary>
		public static int nc_def_var( int ncId, string name, NcType ncType, int[] dimIds, out int varId )
		{
			return def_var( ncId, name, ncType, dimIds.Length, dimIds, out varId );
		}

		//names: the C library writes at most NC_MAX_NAME (256) bytes and a closing NUL
		[DllImport( Lib, EntryPoint = "nc_inq_dimname" )] static extern int inq_dimname( int ncId, int dimId, StringBuilder name );
		[DllImport( Lib, EntryPoint = "nc_inq_varname" )] static extern int inq_varname( int ncId, int varId, StringBuilder name );
		[DllImport( Lib, EntryPoint = "nc_inq_attname" )] static extern int inq_attname( int ncId, int varId, int attId, StringBuilder name );

		static int readName( Func<StringBuilder, int> inquire, out string name )
		{
			StringBuilder buffer = new StringBuilder( 257 );
			int status = inquire( buffer );
			name = buffer.ToString();
			return status;
		}

		public static int nc_inq_dimname( int ncId, int dimId, out string name )
		{
			return readName( buffer => inq_dimname( ncId, dimId, buffer ), out name );
		}

		public static int nc_inq_varname( int ncId, int varId, out string name )
		{
			return readName( buffer => inq_varname( ncId, varId, buffer ), out name );
		}

		public static int nc_inq_attname( int ncId, int varId, int attId, out string name )
		{
			return readName( buffer => inq_attname( ncId, varId, attId, buffer ), out name );
		}

		//attributes
		[DllImport( Lib, EntryPoint = "nc_get_att_text" )] static extern int get_att_text( int ncId, int varId, string name, byte[] value );
		[DllImport( Lib )] public static extern int nc_get_att_double( int ncId, int varId, string name, double[] values );
		[DllImport( Lib )] public static extern int nc_get_att_float( int ncId, int varId, string name, float[] values );
		[DllImport( Lib )] public static extern int nc_get_att_int( int ncId, int varId, string name, int[] values );
		[DllImport( Lib )] public static extern int nc_get_att_short( int ncId, int varId, string name, short[] values );
		[DllImport( Lib )] public static extern int nc_get_att_schar( int ncId, int varId, string name, sbyte[] values );

		/// <summary>
		/// Unlike C nc_get_att_text, which fills a caller's buffer, this wrapper asks nc_inq_attlen
		/// for the length itself, decodes exactly that many bytes as UTF-8 and cuts the string to
		/// maxLength chars; if the length query fails it returns that status with an empty value.
		/// </summary>
		public static int nc_get_att_text( int ncId, int varId, string name, out string value, int maxLength )
		{
			int length;
			value = "";
			int status = nc_inq_attlen( ncId, varId, name, out length );
			if( status != 0 )
			{
				return status;
			}
			byte[] text = new byte[ length ];
			status = get_att_text( ncId, varId, name, text );
			value = Encoding.UTF8.GetString( text );
			if( value.Length > maxLength )
			{
				value = value.Substring( 0, maxLength );
			}
			return status;
		}

		[DllImport( Lib, EntryPoint = "nc_put_att_text" )] static extern int put_att_text( int ncId, int varId, string name, IntPtr length, byte[] value );
		[DllImport( Lib, EntryPoint = "nc_put_att_double" )] static extern int put_att_double( int ncId, int varId, string name, NcType ncType, IntPtr length, double[] values );
		[DllImport( Lib, EntryPoint = "nc_put_att_float" )] static extern int put_att_float( int ncId, int varId, string name, NcType ncType, IntPtr length, float[] values );
		[DllImport( Lib, EntryPoint = "nc_put_att_int" )] static extern int put_att_int( int ncId, int varId, string name, NcType ncType, IntPtr length, int[] values );
		[DllImport( Lib, EntryPoint = "nc_put_att_short" )] static extern int put_att_short( int ncId, int varId, string name, NcType ncType, IntPtr length, short[] values );
		[DllImport( Lib, EntryPoint = "nc_put_att_schar" )] static extern int put_att_schar( int ncId, int varId, string name, NcType ncType, IntPtr length, sbyte[] values );

		/// <summary>
		/// The length handed to C is the UTF-8 byte count, not the string's char count, so
		/// non-ASCII text is stored whole.
		/// </summary>
		public static int nc_put_att_text( int ncId, int varId, string name, string value )
		{
			byte[] text = Encoding.UTF8.GetBytes( value );
			return put_att_text( ncId, varId, name, ( IntPtr )text.Length, text );
		}

		/// <summary>
		/// The C nc_put_att_* functions take the file type from the caller; each wrapper here fixes
		/// it to the type matching the array (NC_DOUBLE here, then NC_FLOAT, NC_INT, NC_SHORT and
		/// NC_BYTE below), so a caller cannot ask for a conversion on write.
		/// </summary>
		public static int nc_put_att_double( int ncId, int varId, string name, double[] values )
		{
			return put_att_double( ncId, varId, name, NcType.NC_DOUBLE, ( IntPtr )values.Length, values );
		}

		public static int nc_put_att_float( int ncId, int varId, string name, float[] values )
		{
			return put_att_float( ncId, varId, name, NcType.NC_FLOAT, ( IntPtr )values.Length, values );
		}

		public static int nc_put_att_int( int ncId, int varId, string name, int[] values )
		{
			return put_att_int( ncId, varId, name, NcType.NC_INT, ( IntPtr )values.Length, values );
		}

		public static int nc_put_att_short( int ncId, int varId, string name, short[] values )
		{
			return put_att_short( ncId, varId, name, NcType.NC_SHORT, ( IntPtr )values.Length, values );
		}

		public static int nc_put_att_schar( int ncId, int varId, string name, sbyte[] values )
		{
			return put_att_schar( ncId, varId, name, NcType.NC_BYTE, ( IntPtr )values.Length, values );
		}

		//whole variables
		[DllImport( Lib )] public static extern int nc_get_var_text( int ncId, int varId, byte[] data );
		[DllImport( Lib )] public static extern int nc_get_var_double( int ncId, int varId, double[] data );
		[DllImport( Lib )] public static extern int nc_get_var_float( int ncId, int varId, float[] data );
		[DllImport( Lib )] public static extern int nc_get_var_int( int ncId, int varId, int[] data );
		[DllImport( Lib )] public static extern int nc_get_var_short( int ncId, int varId, short[] data );
		[DllImport( Lib )] public static extern int nc_get_var_schar( int ncId, int varId, sbyte[] data );
		[DllImport( Lib )] public static extern int nc_put_var_text( int ncId, int varId, byte[] data );
		[DllImport( Lib )] public static extern int nc_put_var_double( int ncId, int varId, double[] data );
		[DllImport( Lib )] public static extern int nc_put_var_float( int ncId, int varId, float[] data );
		[DllImport( Lib )] public static extern int nc_put_var_int( int ncId, int varId, int[] data );
		[DllImport( Lib )] public static extern int nc_put_var_short( int ncId, int varId, short[] data );
		[DllImport( Lib )] public static extern int nc_put_var_schar( int ncId, int varId, sbyte[] data );

		//hyperslabs: start and count go to C as size_t
		static IntPtr[] sizes( int[] values )
		{
			return Array.ConvertAll( values, value => ( IntPtr )value );
		}

		[DllImport( Lib, EntryPoint = "nc_get_vara_text" )] static extern int get_vara_text( int ncId, int varId, IntPtr[] start, IntPtr[] count, byte[] data );
		[DllImport( Lib, EntryPoint = "nc_get_vara_double" )] static extern int get_vara_double( int ncId, int varId, IntPtr[] start, IntPtr[] count, double[] data );
		[DllImport( Lib, EntryPoint = "nc_get_vara_float" )] static extern int get_vara_float( int ncId, int varId, IntPtr[] start, IntPtr[] count, float[] data );
		[DllImport( Lib, EntryPoint = "nc_get_vara_int" )] static extern int get_vara_int( int ncId, int varId, IntPtr[] start, IntPtr[] count, int[] data );
		[DllImport( Lib, EntryPoint = "nc_get_vara_short" )] static extern int get_vara_short( int ncId, int varId, IntPtr[] start, IntPtr[] count, short[] data );
		[DllImport( Lib, EntryPoint = "nc_get_vara_schar" )] static extern int get_vara_schar( int ncId, int varId, IntPtr[] start, IntPtr[] count, sbyte[] data );
		[DllImport( Lib, EntryPoint = "nc_put_vara_text" )] static extern int put_vara_text( int ncId, int varId, IntPtr[] start, IntPtr[] count, byte[] data );
		[DllImport( Lib, EntryPoint = "nc_put_vara_double" )] static extern int put_vara_double( int ncId, int varId, IntPtr[] start, IntPtr[] count, double[] data );
		[DllImport( Lib, EntryPoint = "nc_put_vara_float" )] static extern int put_vara_float( int ncId, int varId, IntPtr[] start, IntPtr[] count, float[] data );
		[DllImport( Lib, EntryPoint = "nc_put_vara_int" )] static extern int put_vara_int( int ncId, int varId, IntPtr[] start, IntPtr[] count, int[] data );
		[DllImport( Lib, EntryPoint = "nc_put_vara_short" )] static extern int put_vara_short( int ncId, int varId, IntPtr[] start, IntPtr[] count, short[] data );
		[DllImport( Lib, EntryPoint = "nc_put_vara_schar" )] static extern int put_vara_schar( int ncId, int varId, IntPtr[] start, IntPtr[] count, sbyte[] data );

		public static int nc_get_vara_text( int ncId, int varId, int[] start, int[] count, byte[] data )
		{
			return get_vara_text( ncId, varId, sizes( start ), sizes( count ), data );
		}

		public static int nc_get_vara_double( int ncId, int varId, int[] start, int[] count, double[] data )
		{
			return get_vara_double( ncId, varId, sizes( start ), sizes( count ), data );
		}

		public static int nc_get_vara_float( int ncId, int varId, int[] start, int[] count, float[] data )
		{
			return get_vara_float( ncId, varId, sizes( start ), sizes( count ), data );
		}

		public static int nc_get_vara_int( int ncId, int varId, int[] start, int[] count, int[] data )
		{
			return get_vara_int( ncId, varId, sizes( start ), sizes( count ), data );
		}

		public static int nc_get_vara_short( int ncId, int varId, int[] start, int[] count, short[] data )
		{
			return get_vara_short( ncId, varId, sizes( start ), sizes( count ), data );
		}

		public static int nc_get_vara_schar( int ncId, int varId, int[] start, int[] count, sbyte[] data )
		{
			return get_vara_schar( ncId, varId, sizes( start ), sizes( count ), data );
		}

		public static int nc_put_vara_text( int ncId, int varId, int[] start, int[] count, byte[] data )
		{
			return put_vara_text( ncId, varId, sizes( start ), sizes( count ), data );
		}

		public static int nc_put_vara_double( int ncId, int varId, int[] start, int[] count, double[] data )
		{
			return put_vara_double( ncId, varId, sizes( start ), sizes( count ), data );
		}

		public static int nc_put_vara_float( int ncId, int varId, int[] start, int[] count, float[] data )
		{
			return put_vara_float( ncId, varId, sizes( start ), sizes( count ), data );
		}

		public static int nc_put_vara_int( int ncId, int varId, int[] start, int[] count, int[] data )
		{
			return put_vara_int( ncId, varId, sizes( start ), sizes( count ), data );
		}

		public static int nc_put_vara_short( int ncId, int varId, int[] start, int[] count, short[] data )
		{
			return put_vara_short( ncId, varId, sizes( start ), sizes( count ), data );
		}

		public static int nc_put_vara_schar( int ncId, int varId, int[] start, int[] count, sbyte[] data )
		{
			return put_vara_schar( ncId, varId, sizes( start ), sizes( count ), data );
		}
	}
}
