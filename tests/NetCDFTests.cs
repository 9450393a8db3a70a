/*
 * Checks the NetCDF read and write helpers against real files in a temporary folder that each
 * xUnit test instance creates in its constructor and deletes, with all its contents, in Dispose.
 * The read tests build sample.nc with raw interop calls only, open it through readHeader, then
 * compare names, types, attribute text and whole, sliced or unpacked values. The write tests
 * create files with defineDimension, writeAttribute, writeVariable or writeVariableSubSample,
 * close them and reopen them through the same readers, so each write is judged by what the readers
 * return.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using static NetCDF.NetCDF;
using Interop = NetCDFInterop.NetCDF;
using NcType = NetCDFInterop.NcType;

namespace NetCDFTests
{
	public class NetCDFTests : IDisposable
	{
		/// <summary>
		/// A random name under the temp path gives each test instance its own folder, so the fixed
		/// file names below never collide.
		/// </summary>
		readonly string folder = Path.Combine( Path.GetTempPath(), Path.GetRandomFileName() );

		public NetCDFTests()
		{
			Directory.CreateDirectory( folder );
		}

		public void Dispose()
		{
			Directory.Delete( folder, true );
		}

		//made with the C library alone: dimensions time = 3, x = 2; global title and version;
		//double grid(time, x) with an attribute of each type, two values in each numeric one;
		//short packed(time) = 1, 2, 3 with scale_factor 0.5f and add_offset 10.25f;
		//the scalar double depth = 7.5
		string sampleFile()
		{
			string path = Path.Combine( folder, "sample.nc" );
			int ncId, time, x, grid, packed, depth;
			Interop.nc_create( path, 0, out ncId );
			Interop.nc_def_dim( ncId, "time", 3, out time );
			Interop.nc_def_dim( ncId, "x", 2, out x );
			Interop.nc_put_att_text( ncId, -1, "title", "sample" );
			Interop.nc_put_att_int( ncId, -1, "version", new[] { 2 } );
			// Variables get ids in definition order, grid 0, packed 1 and depth 2, which the tests
			// below use as header.Vars indexes and as varIds.
			Interop.nc_def_var( ncId, "grid", NcType.NC_DOUBLE, new[] { time, x }, out grid );
			Interop.nc_put_att_text( ncId, grid, "units", "m" );
			Interop.nc_put_att_double( ncId, grid, "d", new[] { 1.5, 9 } );
			Interop.nc_put_att_float( ncId, grid, "f", new[] { 2.5f, 9 } );
			Interop.nc_put_att_int( ncId, grid, "i", new[] { 7, 9 } );
			Interop.nc_put_att_short( ncId, grid, "s", new short[] { -3, 9 } );
			Interop.nc_put_att_schar( ncId, grid, "b", new sbyte[] { 4, 9 } );
			Interop.nc_def_var( ncId, "packed", NcType.NC_SHORT, new[] { time }, out packed );
			Interop.nc_put_att_float( ncId, packed, "scale_factor", new[] { 0.5f } );
			Interop.nc_put_att_float( ncId, packed, "add_offset", new[] { 10.25f } );
			// No dimension ids make depth a scalar holding one value.
			Interop.nc_def_var( ncId, "depth", NcType.NC_DOUBLE, new int[ 0 ], out depth );
			// nc_enddef leaves define mode so the nc_put_var calls that follow can write data;
			// every status in this method goes unchecked.
			Interop.nc_enddef( ncId );
			Interop.nc_put_var_double( ncId, grid, new[] { 0.5, 1.5, 2.5, 3.5, 4.5, 5.5 } );
			Interop.nc_put_var_short( ncId, packed, new short[] { 1, 2, 3 } );
			Interop.nc_put_var_double( ncId, depth, new[] { 7.5 } );
			Interop.nc_close( ncId );
			return path;
		}

		/// <summary>
		/// Asserts the open succeeded and leaves the file open; each caller closes ncId itself.
		/// </summary>
		static NcHeader open( string path, out int ncId )
		{
			Assert.Equal( 0, Interop.nc_open( path, 0, out ncId ) );
			NcHeader header = new NcHeader();
			readHeader( path, ncId, ref header );
			return header;
		}

		/// <summary>
		/// Returns the still open new file after asserting that each dimension was defined with
		/// status 0.
		/// </summary>
		static int create( string path, params NcDimension[] dims )
		{
			int ncId;
			Assert.Equal( 0, Interop.nc_create( path, 0, out ncId ) );
			for( int i = 0; i < dims.Length; i++ )
			{
				Assert.Equal( 0, defineDimension( path, ncId, ref dims[ i ] ) );
			}
			return ncId;
		}

		/// <summary>
		/// Each attribute becomes name, type and Value joined by spaces, and attributes are joined
		/// with "; ", so whole lists compare as one string.
		/// </summary>
		static string describe( NcAttribute[] attribs )
		{
			return string.Join( "; ", attribs.Select( a => a.name + " " + a.ncType + " " + a.Value ) );
		}

		[Fact]
		public void ReadHeaderReadsAttributesDimensionsAndPackedVariables()
		{
			int ncId;
			NcHeader header = open( sampleFile(), out ncId );
			Interop.nc_close( ncId );

			Assert.Equal( "title NC_CHAR sample; version NC_INT 2", describe( header.Attribs ) );
			Assert.Equal( new[] { "time 3", "x 2" }, header.Dims.Select( d => d.name + " " + d.Value ) );
			Assert.Equal( 3, header.nbVars );
			NcVariable grid = header.Vars[ 0 ], packed = header.Vars[ 1 ];
			Assert.Equal( "grid", grid.name );
			Assert.Equal( NcType.NC_DOUBLE, grid.ncType );
			Assert.Equal( NcType.NC_DOUBLE, grid.ncPackedDataType );
			Assert.False( grid.packedData );
			Assert.Equal( new[] { "time", "x" }, grid.dimNames );
			// Each numeric attribute holds two values, yet only the first is expected in Value: d
			// gives 1.5, not 9.
			Assert.Equal( "units NC_CHAR m; d NC_DOUBLE 1.5; f NC_FLOAT 2.5; i NC_INT 7; s NC_SHORT -3; b NC_BYTE 4", describe( grid.Attribs ) );
			// packed stores shorts with a float scale_factor, so it is expected to report NC_FLOAT
			// as ncType and NC_SHORT as ncPackedDataType, while grid, without these attributes,
			// keeps NC_DOUBLE for both.
			Assert.True( packed.packedData );
			Assert.Equal( 0.5, packed.scale_factor );
			Assert.Equal( 10.25, packed.add_offset );
			Assert.Equal( NcType.NC_FLOAT, packed.ncType );
			Assert.Equal( NcType.NC_SHORT, packed.ncPackedDataType );
		}

		[Fact]
		public void ReadVariableReadsWholeVariablesAndUnpacks()
		{
			string path = sampleFile();
			int ncId;
			NcHeader header = open( path, out ncId );
			NcData grid = new NcData(), packed = new NcData();
			readVariable( path, ncId, 0, ref header, ref grid );
			readVariable( path, ncId, 1, ref header, ref packed );
			Interop.nc_close( ncId );

			Assert.Equal( new[] { 0.5, 1.5, 2.5, 3.5, 4.5, 5.5 }, grid.dDouble );
			// Unpacking multiplies by scale_factor and adds add_offset: 1 * 0.5 + 10.25 = 10.75,
			// then 11.25 and 11.75, as floats in dSingle.
			Assert.Equal( new[] { 10.75f, 11.25f, 11.75f }, packed.dSingle );
		}

		[Fact]
		public void ReadVariableSubSampleReadsHyperslabAndUnpacks()
		{
			string path = sampleFile();
			int ncId;
			NcHeader header = open( path, out ncId );
			NcData grid = new NcData(), packed = new NcData(), depth = new NcData();
			// grid is 3 by 2 in row order, so start { 1, 1 } with count { 2, 1 } takes (1,1) = 3.5
			// and (2,1) = 5.5; packedStart 1 and packedCount 2 take the stored 2 and 3, unpacked
			// to 11.25 and 11.75.
			int[] start = { 1, 1 }, count = { 2, 1 }, packedStart = { 1 }, packedCount = { 2 }, none = { };
			readVariableSubSample( path, ncId, 0, ref header, ref grid, ref start, ref count );
			readVariableSubSample( path, ncId, 1, ref header, ref packed, ref packedStart, ref packedCount );
			//a scalar has one value, read with empty start and count
			readVariableSubSample( path, ncId, 2, ref header, ref depth, ref none, ref none );
			Interop.nc_close( ncId );

			Assert.Equal( new[] { 3.5, 5.5 }, grid.dDouble );
			Assert.Equal( new[] { 11.25f, 11.75f }, packed.dSingle );
			Assert.Equal( new[] { 7.5 }, depth.dDouble );
		}

		[Fact]
		public void GetNcVarIdAndGetNcDimValFindByNameOrGiveMinusOne()
		{
			int ncId;
			NcHeader header = open( sampleFile(), out ncId );
			Interop.nc_close( ncId );

			// Ids and lengths are found by name: packed is the second variable, x has length 2,
			// and an unknown name gives -1 in both.
			Assert.Equal( 1, GetNcVarId( ref header, "packed" ) );
			Assert.Equal( -1, GetNcVarId( ref header, "missing" ) );
			Assert.Equal( 2, GetNcDimVal( "x", ref header ) );
			Assert.Equal( -1, GetNcDimVal( "missing", ref header ) );
		}

		[Fact]
		public void DefineDimensionInDefineModeAndInDataMode()
		{
			string path = Path.Combine( folder, "dims.nc" );
			//the first right after nc_create, in define mode; the second in data mode, which the first leaves
			int ncId = create( path, new NcDimension { name = "time", Value = 3 }, new NcDimension { name = "x", Value = 2 } );
			Interop.nc_close( ncId );

			NcHeader header = open( path, out ncId );
			Interop.nc_close( ncId );
			Assert.Equal( new[] { "time 3", "x 2" }, header.Dims.Select( d => d.name + " " + d.Value ) );
		}

		[Fact]
		public void WriteAttributeGlobalAndOnVariableOfEachType()
		{
			string path = Path.Combine( folder, "attributes.nc" );
			int ncId, varId;
			Interop.nc_create( path, 0, out ncId );
			// v is defined through interop, so it is variable 0 when the file is read back.
			Interop.nc_def_var( ncId, "v", NcType.NC_INT, new int[ 0 ], out varId );
			NcAttribute[] attribs =
			{
				new NcAttribute { name = "title", ncType = NcType.NC_CHAR, Value = "written" },
				new NcAttribute { name = "units", ncType = NcType.NC_CHAR, Value = "K" },
				new NcAttribute { name = "d", ncType = NcType.NC_DOUBLE, Value = "0.25" },
				new NcAttribute { name = "f", ncType = NcType.NC_FLOAT, Value = "-1.5" },
				new NcAttribute { name = "i", ncType = NcType.NC_INT, Value = "100000" },
				new NcAttribute { name = "s", ncType = NcType.NC_SHORT, Value = "-7" },
				new NcAttribute { name = "b", ncType = NcType.NC_BYTE, Value = "-2" }
			};
			// varId -1 makes the first attribute global and the rest go on v; each Value must come
			// back as the same text, so "100000" has to stay an int and "-2" a byte.
			Assert.Equal( 0, writeAttribute( path, ncId, -1, ref attribs[ 0 ] ) );
			for( int i = 1; i < attribs.Length; i++ )
			{
				Assert.Equal( 0, writeAttribute( path, ncId, varId, ref attribs[ i ] ) );
			}
			Interop.nc_close( ncId );

			NcHeader header = open( path, out ncId );
			Interop.nc_close( ncId );
			Assert.Equal( describe( attribs.Take( 1 ).ToArray() ), describe( header.Attribs ) );
			Assert.Equal( describe( attribs.Skip( 1 ).ToArray() ), describe( header.Vars[ 0 ].Attribs ) );
		}

		[Fact]
		public void WriteVariableDefinesVariableWithAttributesAndData()
		{
			string path = Path.Combine( folder, "variables.nc" );
			int ncId = create( path, new NcDimension { name = "x", Value = 2 }, new NcDimension { name = "n", Value = 3 } );
			// count carries one units attribute; label sets no Attribs and leaves nbAttribs at 0.
			NcVariable count = new NcVariable { name = "count", ncType = NcType.NC_INT, ncPackedDataType = NcType.NC_INT, nbDims = 1, dimNames = new[] { "x" }, nbAttribs = 1,
				Attribs = new[] { new NcAttribute { name = "units", ncType = NcType.NC_CHAR, Value = "1" } } };
			NcVariable label = new NcVariable { name = "label", ncType = NcType.NC_CHAR, ncPackedDataType = NcType.NC_CHAR, nbDims = 1, dimNames = new[] { "n" } };
			// Two ints fill x of length 2, and the bytes 97, 98, 99 fill n of length 3.
			NcData counts = new NcData { dInt = new[] { 4, -5 } }, labels = new NcData { dChar = new byte[] { 97, 98, 99 } };
			Assert.Equal( 0, writeVariable( path, ncId, ref count, ref counts ) );
			Assert.Equal( 0, writeVariable( path, ncId, ref label, ref labels ) );
			Interop.nc_close( ncId );

			NcHeader header = open( path, out ncId );
			NcData countsRead = new NcData(), labelsRead = new NcData();
			readVariable( path, ncId, 0, ref header, ref countsRead );
			readVariable( path, ncId, 1, ref header, ref labelsRead );
			Interop.nc_close( ncId );
			Assert.Equal( "count", header.Vars[ 0 ].name );
			Assert.Equal( new[] { "x" }, header.Vars[ 0 ].dimNames );
			Assert.Equal( "units NC_CHAR 1", describe( header.Vars[ 0 ].Attribs ) );
			Assert.Equal( NcType.NC_CHAR, header.Vars[ 1 ].ncType );
			Assert.Equal( counts.dInt, countsRead.dInt );
			Assert.Equal( labels.dChar, labelsRead.dChar );
		}

		[Fact]
		public void WriteVariableSubSampleCreatesVariableThenWritesIntoIt()
		{
			string path = Path.Combine( folder, "slabs.nc" );
			int ncId = create( path, new NcDimension { name = "time", Value = 4 } );
			NcVariable level = new NcVariable { name = "level", ncType = NcType.NC_FLOAT, ncPackedDataType = NcType.NC_FLOAT, nbDims = 1, dimNames = new[] { "time" } };
			NcData first = new NcData { dSingle = new[] { 1f, 2f } }, second = new NcData { dSingle = new[] { 3f, 4f } };
			int[] start = { 0 }, count = { 2 }, secondStart = { 2 };
			// The first call makes level and writes 1, 2 at index 0; the second, at index 2 in the
			// same variable, adds 3, 4, and an nbVars of 1 shows that no second variable was made.
			Assert.Equal( 0, writeVariableSubSample( path, ncId, ref level, ref first, ref start, ref count ) );
			Assert.Equal( 0, writeVariableSubSample( path, ncId, ref level, ref second, ref secondStart, ref count ) );
			Interop.nc_close( ncId );

			NcHeader header = open( path, out ncId );
			NcData data = new NcData();
			readVariable( path, ncId, 0, ref header, ref data );
			Interop.nc_close( ncId );
			Assert.Equal( 1, header.nbVars );
			Assert.Equal( new[] { 1f, 2f, 3f, 4f }, data.dSingle );
		}

		[Fact]
		public void WritingPackedVariableStoresPackedValues()
		{
			string source = sampleFile(), path = Path.Combine( folder, "copy.nc" );
			int ncId;
			NcHeader header = open( source, out ncId );
			NcData data = new NcData();
			readVariable( source, ncId, 1, ref header, ref data );
			Interop.nc_close( ncId );
			NcVariable slab = header.Vars[ 1 ];
			slab.name = "slab";
			NcData slabData = data;
			int[] start = { 0 }, count = { 3 };

			// header.Dims[0] is time = 3, the only dimension packed uses.
			ncId = create( path, header.Dims[ 0 ] );
			// data holds the unpacked floats; the check below expects them stored as packed shorts
			// again, e.g. (10.75 - 10.25) / 0.5 = 1, both by writeVariable and by
			// writeVariableSubSample under the name slab.
			Assert.Equal( 0, writeVariable( path, ncId, ref header.Vars[ 1 ], ref data ) );
			Assert.Equal( 0, writeVariableSubSample( path, ncId, ref slab, ref slabData, ref start, ref count ) );
			Interop.nc_close( ncId );

			NcHeader copy = open( path, out ncId );
			for( int varId = 0; varId < 2; varId++ )
			{
				short[] stored = new short[ 3 ];
				NcData unpacked = new NcData();
				// nc_get_var_short reads the stored values with no unpacking, while readVariable
				// on the same id must unpack them.
				Interop.nc_get_var_short( ncId, varId, stored );
				readVariable( path, ncId, varId, ref copy, ref unpacked );
				Assert.Equal( new short[] { 1, 2, 3 }, stored );
				Assert.Equal( new[] { 10.75f, 11.25f, 11.75f }, unpacked.dSingle );
			}
			Interop.nc_close( ncId );
		}
	}
}
