// Example: prints the header and data of IN.nc, then copies it into OUT.nc with the write calls.
// Run as: mono Example.exe IN.nc OUT.nc
using System;
using System.Linq;
using System.Text;
using static NetCDF.NetCDF;
using Interop = NetCDFInterop.NetCDF;

class Program
{
	static void Main( string[] args )
	{
		int inId, outId;
		// When args has the wrong length the || stops before nc_open and leaves inId unassigned,
		// so the return after Environment.Exit is needed for the compiler's definite-assignment
		// check; a nonzero nc_open status takes the same usage path.
		if( args.Length != 2 || Interop.nc_open( args[ 0 ], 0, out inId ) != 0 )
		{
			Console.Error.WriteLine( "usage: mono Example.exe IN.nc OUT.nc, where IN.nc is a netCDF file" );
			Environment.Exit( 1 );
			return;
		}
		NcHeader header = new NcHeader();
		readHeader( args[ 0 ], inId, ref header );
		for( int i = 0; i < header.nbAttribs; i++ )
		{
			Console.WriteLine( "global attribute " + describe( header.Attribs[ i ] ) );
		}
		for( int i = 0; i < header.nbDims; i++ )
		{
			Console.WriteLine( "dimension " + header.Dims[ i ].name + " = " + header.Dims[ i ].Value );
		}
		NcData[] data = new NcData[ header.nbVars ];
		for( int i = 0; i < header.nbVars; i++ )
		{
			NcVariable variable = header.Vars[ i ];
			// Variable ids are taken as 0 to nbVars-1 in header order, and data[i] stays paired
			// with Vars[i] for writeVariable below.
			readVariable( args[ 0 ], inId, i, ref header, ref data[ i ] );
			Console.WriteLine( "variable " + variable.name + " " + variable.ncType + "(" + string.Join( ", ", variable.dimNames ?? new string[ 0 ] ) + ") = " + values( data[ i ] ) );
			for( int j = 0; j < variable.nbAttribs; j++ )
			{
				Console.WriteLine( "  attribute " + describe( variable.Attribs[ j ] ) );
			}
		}
		Interop.nc_close( inId );

		// Dimensions go first, then global attributes with varId -1, the C library's NC_GLOBAL,
		// then each variable with its data.
		Interop.nc_create( args[ 1 ], 0, out outId );
		for( int i = 0; i < header.nbDims; i++ )
		{
			defineDimension( args[ 1 ], outId, ref header.Dims[ i ] );
		}
		for( int i = 0; i < header.nbAttribs; i++ )
		{
			writeAttribute( args[ 1 ], outId, -1, ref header.Attribs[ i ] );
		}
		for( int i = 0; i < header.nbVars; i++ )
		{
			writeVariable( args[ 1 ], outId, ref header.Vars[ i ], ref data[ i ] );
		}
		Interop.nc_close( outId );
	}

	static string describe( NcAttribute attribute )
	{
		return attribute.name + " " + attribute.ncType + " = " + attribute.Value;
	}

	//the one array that readVariable filled: text as a string, numbers as a list
	static string values( NcData data )
	{
		if( data.dChar != null )
		{
			return "\"" + Encoding.UTF8.GetString( data.dChar ) + "\"";
		}
		// Casting dDouble to Array gives every ?? in the chain the type Array, so the first filled
		// array wins in byte, short, int, float, double order; with none filled, an empty list
		// prints nothing.
		Array numbers = data.dByte ?? data.dShort ?? data.dInt ?? data.dSingle ?? ( Array )data.dDouble ?? new int[ 0 ];
		return string.Join( ", ", numbers.Cast<object>() );
	}
}
