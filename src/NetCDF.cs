/*
 * Reads and writes netCDF datasets through the NetCDFInterop wrapper, using plain structs in place
 * of library handles. readHeader runs first and fills an NcHeader with global attributes,
 * dimensions and variables. readVariable, readVariableSubSample, GetNcDimVal and GetNcVarId all
 * index into that header, so they depend on it having been read for the same ncId. Almost every
 * checked library call treats a non-zero return as an error and throws. The public methods catch
 * it, show it in a message box, and, where they return int, return -1 instead of 0. Writers switch
 * the dataset into define mode to make definitions and call nc_enddef in a finally block. Packed
 * variables are unpacked on read as value*scale_factor+add_offset, and are packed on write into
 * byte or short storage.
 */
using System;
using System.Windows.Forms;

namespace NetCDF
{
	public class NetCDF
	{
		public struct TruncNameList
		{
			public string[] names;
			public int nbNames;
			public string[] truncNames;
		}

		/// <summary>
		/// Each array is allocated by readHeader only when its count is above zero. With a zero
		/// count the array keeps whatever it held before, which is null for a new struct.
		/// </summary>
		public struct NcHeader //header of 1 Netcdf File
		{
			//nbAttribs = number of global att in the file. -1 if not known
			public int nbAttribs;
			//nbDims = number of dimensions in the file. -1 if not known
			public int nbDims;
			//nbVars = number of variables in the file. -1 if not known
			public int nbVars;
			/// <summary>
			/// Index i holds netCDF dimension id i, because readHeader fills Dims in dimId order.
			/// Each variable's dimension ids are turned into names by indexing this array.
			/// </summary>
			public NcDimension[] Dims;
			/// <summary>
			/// Index i is the varId passed to readVariable and returned by GetNcVarId.
			/// </summary>
			public NcVariable[] Vars;
			public NcAttribute[] Attribs;
		}
		/// <summary>
		/// Value always holds text, whatever ncType is. For numeric attributes readAttribute keeps
		/// only the first element, and writeAttribute parses the text back into ncType.
		/// </summary>
		public struct NcAttribute
		{
			public string name;
			public string Value;
			public NetCDFInterop.NcType ncType;
		}
		public struct NcDimension
		{
			//the name of the dimension
			public string name;
			//value is -1 if not known;
			public int Value;
		}
		public struct NcVariable
		{
			//the name of the variables
			public string name;
			/// <summary>
			/// For a packed variable this is the type values are read into after unpacking, taken
			/// from the add_offset or scale_factor attribute. Otherwise it is the stored type.
			/// Reads switch on this field.
			/// </summary>
			public NetCDFInterop.NcType ncType;
			/// <summary>
			/// Type actually stored in the file. writeVariable and writeVariableSubSample define
			/// and put the variable with this type. For example, a short variable with a float
			/// scale_factor has ncType NC_FLOAT and ncPackedDataType NC_SHORT.
			/// </summary>
			public NetCDFInterop.NcType ncPackedDataType;
			//nbDims = the number of dimensions of the variable. 0 if scalar
			public int nbDims;
			//dimNames = the dimension names of the variable
			public string[] dimNames;
			//nbAttribs = number of attributes of the variable. 0 if none
			public int nbAttribs;
			public NcAttribute[] Attribs;
			//Several variables special parameters, to check for packing
			public bool packedData;
			/// <summary>
			/// readHeader sets 0 and 1 before scanning attributes. If only one of the two packing
			/// attributes is present, the other keeps its neutral value.
			/// </summary>
			public double add_offset;
			public double scale_factor;
		}

		/// <summary>
		/// One array per element type. A read or write call resizes and uses only the array
		/// matching the variable's type and leaves the others as they were. dChar carries text as
		/// raw bytes.
		/// </summary>
		public struct NcData
		{
			public sbyte[] dByte;
			public short[] dShort;
			public int[] dInt;
			public Int64[] dInt64;
			public float[] dSingle;
			public double[] dDouble;
			public string[] dString;
			public byte[] dChar;
		}


		/// <summary>
		/// Reads global attributes, then dimensions, then variables. Dimensions must come before
		/// variables, because variable dimension ids are resolved to names through header.Dims. Any
		/// failure is shown in a message box and the method returns normally, leaving every field
		/// filled before the failure in place.
		/// </summary>
		public static void readHeader( string ncFileName, int ncId, ref NcHeader header )
		{
			int tmpVal;
			try
			{
				//#########################################################################################
				//reads the number of global attributes of the dataset ncId
				if( NetCDFInterop.NetCDF.nc_inq_natts( ncId, out tmpVal ) != 0 )
				{
					throw new Exception( "Error while reading global attributes in Netcdf file " + ncFileName );
				}
				// nbAttribs keeps the library's count.
				header.nbAttribs = tmpVal;
				//#########################################################################################
				//if there are global attributes, they are read from the dataset ncId
				if( header.nbAttribs > 0 )
				{
					//first resize the array to the number of attributes of the dataset
					header.Attribs = new NcAttribute[ 0 ];
					// Resizing a fresh empty array yields nbAttribs default entries, so earlier
					// contents of Attribs are discarded.
					Array.Resize( ref header.Attribs, header.nbAttribs );
					//read each global attribute of the dataset
					for( int i = 0; i < header.nbAttribs; i++ )
					{
						// A varId of -1 is netCDF's NC_GLOBAL and selects the dataset's global
						// attributes instead of a variable's.
						readAttribute( ncFileName, ncId, -1, i, ref header.Attribs[ i ] );
					}
				}

				//#########################################################################################
				//reads the number of dimensions of the dataset ncId
				if( NetCDFInterop.NetCDF.nc_inq_ndims( ncId, out tmpVal ) != 0 )
				{
					throw new Exception( "Error while reading number of dimensions in Netcdf file " + ncFileName );
				}
				header.nbDims = tmpVal;
				string name;
				//#########################################################################################
				//if there are dimensions, they are read from the dataset ncId
				if( header.nbDims > 0 )
				{
					//first resize the array to the number of dimensions of the dataset
					header.Dims = new NcDimension[ 0 ];
					// Dims is rebuilt fresh; its index order matches dimension ids, which is what
					// the lookup at the variable loop relies on.
					Array.Resize( ref header.Dims, header.nbDims );
					//read each dimnesion of the dataset
					for( int i = 0; i < header.nbDims; i++ )
					{
						//reads the dimension name of dimId i
						if( NetCDFInterop.NetCDF.nc_inq_dimname( ncId, i, out name ) != 0 )
						{
							throw new Exception( "Error while reading dimension name for dimId " + i.ToString() + " in Netcdf file " + ncFileName );
						}
						header.Dims[ i ].name = name.ToString();
						//reads the value of the dimension of dimId i
						if( NetCDFInterop.NetCDF.nc_inq_dimlen( ncId, i, out tmpVal ) != 0 )
						{
							throw new Exception( "Error while reading dimension length for dimId " + i.ToString() + " in Netcdf file " + ncFileName );
						}
						// A dimension length is stored as the current length reported by
						// nc_inq_dimlen.
						header.Dims[ i ].Value = tmpVal;
					}
				}

				//#########################################################################################
				NetCDFInterop.NcType ncType;
				//reads the number of variables of the dataset ncId
				if( NetCDFInterop.NetCDF.nc_inq_nvars( ncId, out tmpVal ) != 0 )
				{
					throw new Exception( "Error while reading number of variables in Netcdf file " + ncFileName );
				}
				header.nbVars = tmpVal;
				//#########################################################################################
				//if there are variables, they are read from the dataset ncId
				if( header.nbVars > 0 )
				{
					//first resize the array to the number of variables of the dataset
					header.Vars = new NcVariable[ 0 ];
					// Vars is a fresh array, so each entry's dimNames and Attribs start null.
					// Array.Resize on a null array allocates a new one of the requested size.
					Array.Resize( ref header.Vars, header.nbVars );
					//read each variable of the dataset
					for( int i = 0; i < header.nbVars; i++ )
					{
						//reads the variable name of varId i
						if( NetCDFInterop.NetCDF.nc_inq_varname( ncId, i, out name ) != 0 )
						{
							throw new Exception( "Error while reading variable name for varId " + i.ToString() + " in Netcdf file " + ncFileName );
						}
						header.Vars[ i ].name = name.ToString();
						//reads the type for the variable of varId i
						if( NetCDFInterop.NetCDF.nc_inq_vartype( ncId, i, out ncType ) != 0 )
						{
							throw new Exception( "Error while reading type of variable " + header.Vars[ i ].name + " in Netcdf file " + ncFileName );
						}
						header.Vars[ i ].ncType = ncType;
						//reads the number of dimensions of the variable of varId i
						if( NetCDFInterop.NetCDF.nc_inq_varndims( ncId, i, out tmpVal ) != 0 )
						{
							throw new Exception( "Error while reading number of dimensions of variable " + header.Vars[ i ].name + " in Netcdf file " + ncFileName );
						}
						header.Vars[ i ].nbDims = tmpVal;
						//If there are dimensions for this variable
						if( header.Vars[ i ].nbDims > 0 )
						{
							//loop through dimensions and get Dim name for it
							Array.Resize( ref header.Vars[ i ].dimNames, header.Vars[ i ].nbDims );
							// Buffer of nbDims ints that nc_inq_vardimid fills with this
							// variable's dimension ids, in order.
							int[] intBuffer = new int[ 0 ];
							Array.Resize( ref intBuffer, header.Vars[ i ].nbDims );
							if( NetCDFInterop.NetCDF.nc_inq_vardimid( ncId, i, intBuffer ) != 0 )
							{
								throw new Exception( "Error while reading dimension ids of variable " + header.Vars[ i ].name + " in Netcdf file " + ncFileName );
							}
							for( int j = 0; j < header.Vars[ i ].nbDims; j++ )
							{
								// Turns a dimension id into its name by indexing Dims. For
								// example, ids {2,0} become {Dims[2].name, Dims[0].name}.
								header.Vars[ i ].dimNames[ j ] = header.Dims[ intBuffer[ j ] ].name;
							}
						}
						// Reset packing state before scanning attributes. With both types equal
						// and packedData false, the variable is read and written as stored.
						header.Vars[ i ].add_offset = 0;
						header.Vars[ i ].scale_factor = 1;
						header.Vars[ i ].packedData = false;
						header.Vars[ i ].ncPackedDataType = ncType;

						//#########################################################################################
						//reads the number of attributes of the variable of varId i
						if( NetCDFInterop.NetCDF.nc_inq_varnatts( ncId, i, out tmpVal ) != 0 )
						{
							throw new Exception( "Error while reading number of attributes for variable" + header.Vars[ i ].name + " in Netcdf file " + ncFileName );
						}
						header.Vars[ i ].nbAttribs = tmpVal;
						//#########################################################################################
						//if there are attributes for this variable, they are read from the dataset ncId
						if( header.Vars[ i ].nbAttribs > 0 )
						{
							//first resize the array to the number of attributes of the variable
							Array.Resize( ref header.Vars[ i ].Attribs, header.Vars[ i ].nbAttribs );
							//read each attribute of the variable
							for( int j = 0; j < header.Vars[ i ].nbAttribs; j++ )
							{
								// Each attribute is read first, so its name and text Value are
								// available for the packing checks below.
								readAttribute( ncFileName, ncId, i, j, ref header.Vars[ i ].Attribs[ j ] );
								// Either packing attribute marks the variable as packed. Example:
								// stored short, float scale_factor 0.01 and add_offset 273.15 give
								// ncType NC_FLOAT, and a stored 1000 reads as 1000*0.01+273.15,
								// about 283.15.
								if( header.Vars[ i ].Attribs[ j ].name == "add_offset" )
								{
									header.Vars[ i ].packedData = true;
									// The attribute's text came from ToString in the current
									// culture, and double.Parse reads it back in the same culture.
									header.Vars[ i ].add_offset = double.Parse( header.Vars[ i ].Attribs[ j ].Value );
									header.Vars[ i ].ncPackedDataType = ncType;
									// Switches the read type to the attribute's type. The library
									// then converts stored values to that type during
									// nc_get_var_*.
									header.Vars[ i ].ncType = header.Vars[ i ].Attribs[ j ].ncType;
								}
								else if( header.Vars[ i ].Attribs[ j ].name == "scale_factor" )
								{
									header.Vars[ i ].packedData = true;
									header.Vars[ i ].scale_factor = double.Parse( header.Vars[ i ].Attribs[ j ].Value );
									header.Vars[ i ].ncPackedDataType = ncType;
									header.Vars[ i ].ncType = header.Vars[ i ].Attribs[ j ].ncType;
								}
							}
						}
					}
				}
			}
			catch( Exception ex )
			{
				// The error is reported only through this dialog; callers get no indication of
				// failure.
				MessageBox.Show( ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
			}
		}

		/// <summary>
		/// Reads one attribute, found by number attId on variable varId (-1 for global), into Attr.
		/// The name is fetched first, because type, length and value are then queried by name.
		/// Types outside the switch leave Attr.Value unchanged.
		/// </summary>
		public static void readAttribute( string ncFileName, int ncId, int varId, int attId, ref NcAttribute Attr )
		{
			string ErrMess, name;
			NetCDFInterop.NcType ncType = default( NetCDFInterop.NcType );

			try
			{
				ErrMess = "";
				if( NetCDFInterop.NetCDF.nc_inq_attname( ncId, varId, attId, out name ) != 0 )
				{
					throw new Exception( "Error while reading attribute name for attribute " + attId.ToString() + " in Netcdf file " + ncFileName );
				}
				Attr.name = name.ToString();
				if( NetCDFInterop.NetCDF.nc_inq_atttype( ncId, varId, Attr.name, out ncType ) != 0 )
				{
					throw new Exception( "Error while reading type of attribute " + attId.ToString() + " in Netcdf file " + ncFileName );
				}
				Attr.ncType = ncType;
				ErrMess = "Error while reading attribute " + Attr.name + " in Netcdf file " + ncFileName;
				int attLen;
				// attLen sizes the numeric buffers, so the whole attribute array is fetched even
				// though only one element is kept.
				if( NetCDFInterop.NetCDF.nc_inq_attlen( ncId, varId, Attr.name, out attLen ) != 0 )
				{
					throw new Exception( ErrMess );
				}
				switch( Attr.ncType )
				{
					case NetCDFInterop.NcType.NC_CHAR:
						string val;
						if( NetCDFInterop.NetCDF.nc_get_att_text( ncId, varId, Attr.name, out val, 256 ) != 0 )
						{
							throw new Exception( ErrMess );
						}
						Attr.Value = val.ToString();
						break;
					case NetCDFInterop.NcType.NC_DOUBLE:
						// Only dVal[0] is kept: an attribute holding {0,100} gets Value "0". With
						// attLen 0 the index throws, and the catch shows that as a message.
						double[] dVal = new double[ attLen ];
						if( NetCDFInterop.NetCDF.nc_get_att_double( ncId, varId, Attr.name, dVal ) != 0 )
						{
							throw new Exception( ErrMess );
						}
						Attr.Value = dVal[ 0 ].ToString();
						break;
					case NetCDFInterop.NcType.NC_FLOAT:
						float[] sVal = new float[ attLen ];
						if( NetCDFInterop.NetCDF.nc_get_att_float( ncId, varId, Attr.name, sVal ) != 0 )
						{
							throw new Exception( ErrMess );
						}
						Attr.Value = sVal[ 0 ].ToString();
						break;
					case NetCDFInterop.NcType.NC_INT:
						int[] iVal = new int[ attLen ];
						if( NetCDFInterop.NetCDF.nc_get_att_int( ncId, varId, Attr.name, iVal ) != 0 )
						{
							throw new Exception( ErrMess );
						}
						Attr.Value = iVal[ 0 ].ToString();
						break;
					case NetCDFInterop.NcType.NC_SHORT:
						Int16[] i2Val = new Int16[ attLen ];
						if( NetCDFInterop.NetCDF.nc_get_att_short( ncId, varId, Attr.name, i2Val ) != 0 )
						{
							throw new Exception( ErrMess );
						}
						Attr.Value = i2Val[ 0 ].ToString();
						break;
					case NetCDFInterop.NcType.NC_BYTE:
						SByte[] i1Val = new SByte[ attLen ];
						if( NetCDFInterop.NetCDF.nc_get_att_schar( ncId, varId, Attr.name, i1Val ) != 0 )
						{
							throw new Exception( ErrMess );
						}
						Attr.Value = i1Val[ 0 ].ToString();
						break;
				}
			}
			catch( Exception ex )
			{
				MessageBox.Show( ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
			}
		}

		/// <summary>
		/// Reads every value of variable varId into the NcData array matching its ncType, then
		/// unpacks float and double data in place when packedData is set. The header must come from
		/// readHeader for this ncId, since the element count and types are taken from it.
		/// </summary>
		public static void readVariable( string ncFileName, int ncId, int varId, ref NcHeader header, ref NcData data )
		{
			try
			{
				// Only the upper bound is checked here. A negative varId fails on the array access
				// below and is reported through the same catch.
				if( varId >= header.nbVars )
					throw new Exception( "Error : the specified varId " + varId.ToString() + " exceeds number of variables in Netcdf file " + ncFileName );
				int valLength;
				string ErrMess;
				if( header.Vars[ varId ].nbDims > 0 )
				{
					valLength = 1;
					for( int j = 0; j < header.Vars[ varId ].nbDims; j++ )
					{
						// Element count is the product of the dimension lengths, looked up by
						// name. Example: time=3, lat=4, lon=5 gives 60; a scalar gives 1.
						valLength *= GetNcDimVal( header.Vars[ varId ].dimNames[ j ], ref header );
					}
				}
				else
				{
					valLength = 1;
				}
				ErrMess = "Error while reading variable " + header.Vars[ varId ].name + " in Netcdf file " + ncFileName;
				// For packed variables ncType is the unpacked type, so the library converts stored
				// integers into the double or float array read here.
				switch( header.Vars[ varId ].ncType )
				{
					case NetCDFInterop.NcType.NC_CHAR:
						Array.Resize( ref data.dChar, valLength );
						if( NetCDFInterop.NetCDF.nc_get_var_text( ncId, varId, data.dChar ) != 0 )
						{
							throw new Exception( ErrMess );
						}
						break;
					case NetCDFInterop.NcType.NC_DOUBLE:
						Array.Resize( ref data.dDouble, valLength );
						if( NetCDFInterop.NetCDF.nc_get_var_double( ncId, varId, data.dDouble ) != 0 )
						{
							throw new Exception( ErrMess );
						}
						if( header.Vars[ varId ].packedData )
						{
							// Unpacking overwrites the values just read, element by element.
							unpackData( ref data.dDouble, valLength, header.Vars[ varId ].add_offset, header.Vars[ varId ].scale_factor );
						}
						break;
					case NetCDFInterop.NcType.NC_FLOAT:
						Array.Resize( ref data.dSingle, valLength );
						if( NetCDFInterop.NetCDF.nc_get_var_float( ncId, varId, data.dSingle ) != 0 )
						{
							throw new Exception( ErrMess );
						}
						if( header.Vars[ varId ].packedData )
						{
							// Casting offset and scale to float selects the float overload, so the
							// arithmetic runs in single precision.
							unpackData( ref data.dSingle, valLength, ( float )header.Vars[ varId ].add_offset, ( float )header.Vars[ varId ].scale_factor );
						}
						break;
					case NetCDFInterop.NcType.NC_INT:
						Array.Resize( ref data.dInt, valLength );
						if( NetCDFInterop.NetCDF.nc_get_var_int( ncId, varId, data.dInt ) != 0 )
						{
							throw new Exception( ErrMess );
						}
						break;
					case NetCDFInterop.NcType.NC_SHORT:
						Array.Resize( ref data.dShort, valLength );
						if( NetCDFInterop.NetCDF.nc_get_var_short( ncId, varId, data.dShort ) != 0 )
						{
							throw new Exception( ErrMess );
						} 
						break;
					case NetCDFInterop.NcType.NC_BYTE:
						Array.Resize( ref data.dByte, valLength );
						if( NetCDFInterop.NetCDF.nc_get_var_schar( ncId, varId, data.dByte ) != 0 )
						{
							throw new Exception( ErrMess );
						}
						break;
				}
			}
			catch( Exception ex )
			{
				MessageBox.Show( ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
			}
		}

		/// <summary>
		/// Reads a hyperslab instead of the whole variable. start and count give one entry per
		/// dimension, and the buffer holds the product of count. Example: start {0,10}, count {2,5}
		/// reads 10 values. Everything else matches readVariable, including unpacking.
		/// </summary>
		public static void readVariableSubSample( string ncFileName, int ncId, int varId, ref NcHeader header, ref NcData data, ref int[] start, ref int[] count )
		{
			try
			{
				string ErrMess;
				if( varId >= header.nbVars )
				{
					throw new Exception( ErrMess = "Error : the specified varId " + varId.ToString() + " exceeds number of variables in Netcdf file " + ncFileName );
				}
				int valLength;
				if( header.Vars[ varId ].nbDims > 0 )
				{
					valLength = 1;
					for( int j = 0; j < header.Vars[ varId ].nbDims; j++ )
					{
						// count must have at least nbDims entries; start is passed to the library
						// unchanged.
						valLength *= count[ j ];
					}
				}
				else
				{
					valLength = 1;
				}
				ErrMess = "Error while reading variable " + header.Vars[ varId ].name + " in Netcdf file " + ncFileName;
				switch( header.Vars[ varId ].ncType )
				{
					case NetCDFInterop.NcType.NC_CHAR:
						Array.Resize( ref data.dChar, valLength );
						if( NetCDFInterop.NetCDF.nc_get_vara_text( ncId, varId, start, count, data.dChar ) != 0 )
						{
							throw new Exception( ErrMess );
						}
						break;
					case NetCDFInterop.NcType.NC_DOUBLE:
						Array.Resize( ref data.dDouble, valLength );
						if( NetCDFInterop.NetCDF.nc_get_vara_double( ncId, varId, start, count, data.dDouble ) != 0 )
						{
							throw new Exception( ErrMess );
						}
						if( header.Vars[ varId ].packedData )
						{
							unpackData( ref data.dDouble, valLength, header.Vars[ varId ].add_offset, header.Vars[ varId ].scale_factor );
						}
						break;
					case NetCDFInterop.NcType.NC_FLOAT:
						Array.Resize( ref data.dSingle, valLength );
						if( NetCDFInterop.NetCDF.nc_get_vara_float( ncId, varId, start, count, data.dSingle ) != 0 )
						{
							throw new Exception( ErrMess );
						}
						if( header.Vars[ varId ].packedData )
						{
							unpackData( ref data.dSingle, valLength, ( float )header.Vars[ varId ].add_offset, ( float )header.Vars[ varId ].scale_factor );
						}
						break;
					case NetCDFInterop.NcType.NC_INT:
						Array.Resize( ref data.dInt, valLength );
						if( NetCDFInterop.NetCDF.nc_get_vara_int( ncId, varId, start, count, data.dInt ) != 0 )
						{
							throw new Exception( ErrMess );
						}
						break;
					case NetCDFInterop.NcType.NC_SHORT:
						Array.Resize( ref data.dShort, valLength );
						if( NetCDFInterop.NetCDF.nc_get_vara_short( ncId, varId, start, count, data.dShort ) != 0 )
						{
							throw new Exception( ErrMess );
						}
						break;
					case NetCDFInterop.NcType.NC_BYTE:
						Array.Resize( ref data.dByte, valLength );
						if( NetCDFInterop.NetCDF.nc_get_vara_schar( ncId, varId, start, count, data.dByte ) != 0 )
						{
							throw new Exception( ErrMess );
						}
						break;
				}
			}
			catch( Exception ex )
			{
				MessageBox.Show( ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
			}
		}

		/// <summary>
		/// Linear search by name that returns the first match's length, or -1 when no dimension has
		/// that name.
		/// </summary>
		public static int GetNcDimVal( string dimName, ref NcHeader header )
		{
			int DimVal = -1;
			for( int i = 0; i < header.nbDims; i++ )
			{
				if( header.Dims[ i ].name == dimName )
				{
					DimVal = header.Dims[ i ].Value;
					break;
				}
			}
			return DimVal;
		}

		/// <summary>
		/// Applies value*scale_factor+add_offset in place to the first valLength elements, which
		/// must not exceed the array length. Example: 1000 with scale 0.01 and offset 273.15
		/// becomes 283.15.
		/// </summary>
		public static void unpackData( ref double[] myVector, int valLength, double add_offset, double scale_factor )
		{
			for( int i = 0; i < valLength; i++ )
			{
				myVector[ i ] = ( myVector[ i ] * scale_factor ) + add_offset;
			}

		}

		public static void unpackData( ref float[] myVector, int valLength, float add_offset, float scale_factor )
		{
			for( int i = 0; i < valLength; i++ )
			{
				myVector[ i ] = ( myVector[ i ] * scale_factor ) + add_offset;
			}

		}


		/// <summary>
		/// Returns the index of the first variable with this name, which is its varId, or -1 when
		/// none matches or the header has no variables.
		/// </summary>
		public static int GetNcVarId( ref NcHeader header, string varName )
		{
			int retVal = -1;
			if( header.nbVars > 0 )
			{
				for( int i = 0; i < header.nbVars; i++ )
				{
					if( header.Vars[ i ].name == varName )
					{
						retVal = i;
						break;
					}
				}
			}
			return retVal;
		}

		/// <summary>
		/// Defines one dimension in define mode and returns 0, or returns -1 after showing an
		/// error. The new id is discarded; writeVariable and writeVariableSubSample later find
		/// dimensions by name through nc_inq_dimid.
		/// </summary>
		public static int defineDimension( string ncFileName, int ncId, ref NcDimension Dimension )
		{
			string ErrMess = "";
			try
			{
				int dimId = 0;
				// enters define mode : this make all subsequent definining actions making description in memory, not on the file
				if( NetCDFInterop.NetCDF.nc_redef( ncId ) != 0 )
				{
					ErrMess = "Error while writing dimension " + Dimension.name + " to Netcdf file " + ncFileName + ":defineDimension01";
				}
				// Dimension.Value is passed as the length. In netCDF a length of 0 (NC_UNLIMITED)
				// declares the unlimited dimension.
				if( NetCDFInterop.NetCDF.nc_def_dim( ncId, Dimension.name, Dimension.Value, out dimId ) != 0 )
				{
					throw new Exception( ErrMess );
				}
				return 0;
			}
			catch( Exception ex )
			{
				MessageBox.Show( ex.Message,
				                 "Error",
				                 MessageBoxButtons.OK,
				                 MessageBoxIcon.Error
				               );
				return -1;
			}
			finally
			{
				// Runs on success and on failure, so the dataset is back in data mode for later
				// put calls. The result is ignored.
				NetCDFInterop.NetCDF.nc_enddef( ncId );
			}
		}

		/// <summary>
		/// Converts floating values back to the stored integer type, as (value - add_offset) /
		/// scale_factor rounded away from zero. Input comes from dDouble when ncType is NC_DOUBLE
		/// and from dSingle otherwise. Only NC_BYTE and NC_SHORT targets are handled; any other
		/// ncPackedDataType leaves data unchanged.
		/// </summary>
		public static void packData( ref NcVariable Variable, ref NcData data )
		{
			int valLength = 0;
			try
			{
				// The element count comes from the array matching ncType, the unpacked type the
				// caller filled.
				switch( Variable.ncType )
				{
					case NetCDFInterop.NcType.NC_BYTE:
						valLength = data.dByte.Length;
						break;
					case NetCDFInterop.NcType.NC_CHAR:
						valLength = data.dChar.Length;
						break;
					case NetCDFInterop.NcType.NC_DOUBLE:
						valLength = data.dDouble.Length;
						break;
					case NetCDFInterop.NcType.NC_FLOAT:
						valLength = data.dSingle.Length;
						break;
					case NetCDFInterop.NcType.NC_INT:
						valLength = data.dInt.Length;
						break;
					case NetCDFInterop.NcType.NC_INT64:
						valLength = data.dInt64.Length;
						break;
					case NetCDFInterop.NcType.NC_SHORT:
						valLength = data.dShort.Length;
						break;
					default:
						break;
				}
				// Holds the unrounded packed values; only the rounded copies reach data.
				double[] tmpBuf = new double[ valLength ];
				switch( Variable.ncPackedDataType )
				{
					case NetCDFInterop.NcType.NC_BYTE:
						Array.Resize( ref data.dByte, valLength );
						for( int i = 0; i < valLength; i++ )
						{
							tmpBuf[ i ] = ( ( ( Variable.ncType == NetCDFInterop.NcType.NC_DOUBLE ? data.dDouble[ i ] : data.dSingle[ i ] ) - Variable.add_offset ) / Variable.scale_factor );
							// Example: 283.15 with offset 273.15 and scale 0.01 gives 1000. A
							// midpoint such as 2.5 rounds to 3, and -2.5 to -3.
							data.dByte[ i ] = ( sbyte )Math.Round( tmpBuf[ i ], 0, MidpointRounding.AwayFromZero );
						}
						break;
					case NetCDFInterop.NcType.NC_SHORT:
						Array.Resize( ref data.dShort, valLength );
						for( int i = 0; i < valLength; i++ )
						{
							tmpBuf[i] = ( ( Variable.ncType == NetCDFInterop.NcType.NC_DOUBLE ? data.dDouble[i] : data.dSingle[i] ) - Variable.add_offset ) / Variable.scale_factor;
							data.dShort[ i ] = ( short )Math.Round( tmpBuf[ i ], 0, MidpointRounding.AwayFromZero );
						}
						break;
				}
			}
			catch( Exception ex )
			{
				MessageBox.Show( ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
			}
		}

		/// <summary>
		/// Creates a variable and writes its whole array. Dimension ids are found by name, so the
		/// dimensions must already exist, for example from defineDimension. Defining a name that
		/// already exists makes nc_def_var return non-zero, which ends this path.
		/// writeVariableSubSample also accepts existing variables. Returns 0 or -1.
		/// </summary>
		public static int writeVariable( string ncFileName, int ncId, ref NcVariable Variable, ref NcData data )
		{
			string ErrMess;
			int varId;
			int[] dimId = new int[ 0 ];

			try
			{
				if( Variable.nbDims > 0 )
				{
					Array.Resize( ref dimId, Variable.nbDims );
					for( int i = 0; i < Variable.nbDims; i++ )
					{
						ErrMess = "Error while getting dimension id for dimension " + Variable.dimNames[ i ] + " in Netcdf file " + ncFileName + ":writeVariable01";
						if( NetCDFInterop.NetCDF.nc_inq_dimid( ncId, Variable.dimNames[ i ], out dimId[ i ] ) != 0 )
						{
							throw new Exception( ErrMess );
						}
					}
				}
				else
				{
					// A scalar variable is defined with an empty dimension-id array.
					Array.Resize( ref dimId, 0 );
				}

				//define the variable before proceeding
				if( NetCDFInterop.NetCDF.nc_redef( ncId ) != 0 )
				{
					throw new Exception( "Error while entering redef mode for variable " + Variable.name + " in Netcdf file " + ncFileName + ":writeVariable02" );
				}
				ErrMess = "Error while defining variable " + Variable.name + " in Netcdf file " + ncFileName + ":writeVariable03";
				// The variable is defined with ncPackedDataType, the stored type, not the unpacked
				// ncType.
				if( NetCDFInterop.NetCDF.nc_def_var( ncId, Variable.name, Variable.ncPackedDataType, dimId, out varId ) != 0 )
				{
					throw new Exception( ErrMess );
				}
				// Leaves define mode before the attribute loop. Each writeAttribute call re-enters
				// and leaves it, so the dataset is in data mode for the put calls.
				NetCDFInterop.NetCDF.nc_enddef( ncId );

				//Store or update attributes for them in the nc file
				if( Variable.nbAttribs > 0 )
				{
					for( int i = 0; i < Variable.nbAttribs; i++ )
					{
						// writeAttribute shows its own errors. Its return value is ignored here,
						// so a failed attribute does not stop the data write.
						writeAttribute( ncFileName, ncId, varId, ref Variable.Attribs[ i ] );
					}
				}

				ErrMess = "Error while writing variable " + Variable.name + " to Netcdf file " + ncFileName + ":writeVariable04";
				if( Variable.packedData )
				{
					// packData replaces data.dByte or data.dShort through ref, so the caller's
					// NcData holds the packed values afterwards.
					packData( ref Variable, ref data );
				}
				// The switch uses the stored type, so a packed variable is written from the
				// integer array packData just filled.
				switch( Variable.ncPackedDataType )
				{
					case NetCDFInterop.NcType.NC_BYTE:
						if( NetCDFInterop.NetCDF.nc_put_var_schar( ncId, varId, data.dByte ) != 0 )
						{
							throw new Exception( ErrMess + "(" + Variable.ncPackedDataType.ToString() + ")" );
						}
						break;
					case NetCDFInterop.NcType.NC_CHAR:
						if( NetCDFInterop.NetCDF.nc_put_var_text( ncId, varId, data.dChar ) != 0 )
						{
							throw new Exception( ErrMess + "(" + Variable.ncPackedDataType.ToString() + ")" );
						}
						break;
					case NetCDFInterop.NcType.NC_DOUBLE:

						if( NetCDFInterop.NetCDF.nc_put_var_double( ncId, varId, data.dDouble ) != 0 )
						{
							throw new Exception( ErrMess + "(" + Variable.ncPackedDataType.ToString() + ")" );
						}
						break;
					case NetCDFInterop.NcType.NC_FLOAT:
						if( NetCDFInterop.NetCDF.nc_put_var_float( ncId, varId, data.dSingle ) != 0 )
						{
							throw new Exception( ErrMess + "(" + Variable.ncPackedDataType.ToString() + ")" );
						}
						break;
					case NetCDFInterop.NcType.NC_INT:
						if( NetCDFInterop.NetCDF.nc_put_var_int( ncId, varId, data.dInt ) != 0 )
						{
							throw new Exception( ErrMess + "(" + Variable.ncPackedDataType.ToString() + ")" );
						}
						break;
					case NetCDFInterop.NcType.NC_SHORT:
						if( NetCDFInterop.NetCDF.nc_put_var_short( ncId, varId, data.dShort ) != 0 )
						{
							throw new Exception( ErrMess + "(" + Variable.ncPackedDataType.ToString() + ")" );
						}
						break;
				}
				return 0;
			}
			catch( Exception ex )
			{
				MessageBox.Show( ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
				return -1;
			}
			finally
			{
				// The dataset is normally already in data mode here. netCDF then returns an error
				// code, which is ignored.
				NetCDFInterop.NetCDF.nc_enddef( ncId );
			}
		}

		/// <summary>
		/// Writes a hyperslab, creating the variable and its attributes only when nc_inq_varid
		/// fails to find its name. Later calls skip definition, which lets a variable be filled
		/// piecewise, for example one time step per call with start {t,0,0} and count
		/// {1,nLat,nLon}. retVal holds the latest library code but is not returned.
		/// </summary>
		public static int writeVariableSubSample( string ncFileName, int ncId, ref NcVariable Variable, ref NcData data, ref int[] start, ref int[] count )
		{
			//runtime error tracker - used to store error message (to be used for exception creation and display)
			string ErrMess;
			int varId;
			//runtime error tracker - used to store error code (to be used to exit if != 0)
			int retVal;
			int[] dimId = new int[ 0 ];

			try
			{
				// A non-zero result from nc_inq_varid is taken to mean the variable does not exist
				// yet.
				if( ( retVal = NetCDFInterop.NetCDF.nc_inq_varid( ncId, Variable.name, out varId ) ) != 0 )
				{
					//Variable does not exist
					//Create Variable
					if( Variable.nbDims > 0 )
					{
						Array.Resize( ref dimId, Variable.nbDims );
						for( int i = 0; i < Variable.nbDims; i++ )
						{
							ErrMess = "Error while getting dimension id for dimension " + Variable.dimNames[ i ] + " in Netcdf file " + ncFileName + ":writeVariableSubSample01";
							if( ( retVal = NetCDFInterop.NetCDF.nc_inq_dimid( ncId, Variable.dimNames[ i ], out dimId[ i ] ) ) != 0 )
							{
								throw new Exception( ErrMess );
							}
						}
					}
					else
					{
						Array.Resize( ref dimId, 0 );
					}

					//define the variable before proceeding
					if( ( retVal = NetCDFInterop.NetCDF.nc_redef( ncId ) ) != 0 )
					{
						throw new Exception( "Error while entering redef mode for variable " + Variable.name + " in Netcdf file " + ncFileName + ":writeVariableSubSample02" );
					}
					ErrMess = "Error while defining variable " + Variable.name + " in Netcdf file " + ncFileName + ":writeVariableSubSample03";
					if( ( retVal = NetCDFInterop.NetCDF.nc_def_var( ncId, Variable.name, Variable.ncPackedDataType, dimId, out varId ) ) != 0 )
					{
						throw new Exception( ErrMess );
					}
					ErrMess = "Error while defining variable " + Variable.name + " in Netcdf file " + ncFileName + ":writeVariableSubSample03-1";
					if( ( retVal = NetCDFInterop.NetCDF.nc_enddef( ncId ) ) != 0 )
					{
						throw new Exception( ErrMess );
					}

					//Store or update attributes for them in the nc file
					if( Variable.nbAttribs > 0 )
					{
						//loop through attributes
						for( int i = 0; i < Variable.nbAttribs; i++ )
						{
							//Write (or update) the attribute value
							writeAttribute( ncFileName, ncId, varId, ref Variable.Attribs[ i ] );
						}
					}
				}

				ErrMess = "Error while writing variable " + Variable.name + " to Netcdf file " + ncFileName + ":writeVariableSubSample04";
				if( Variable.packedData )
				{
					// Packing runs on every call and converts the whole supplied array. That array
					// must hold at least the product of count elements for the put below.
					packData( ref Variable, ref data );
				}
				switch( Variable.ncPackedDataType )
				{
					case NetCDFInterop.NcType.NC_BYTE:
						if( ( retVal = NetCDFInterop.NetCDF.nc_put_vara_schar( ncId, varId, start, count, data.dByte ) ) != 0 )
						{
							throw new Exception( ErrMess + "(" + Variable.ncPackedDataType.ToString() + ")" );
						}
						break;
					case NetCDFInterop.NcType.NC_CHAR:
						if( ( retVal = NetCDFInterop.NetCDF.nc_put_vara_text( ncId, varId, start, count, data.dChar ) ) != 0 )
						{
							throw new Exception( ErrMess + "(" + Variable.ncPackedDataType.ToString() + ")" );
						}
						break;
					case NetCDFInterop.NcType.NC_DOUBLE:

						if( ( retVal = NetCDFInterop.NetCDF.nc_put_vara_double( ncId, varId, start, count, data.dDouble ) ) != 0 )
						{
							throw new Exception( ErrMess + "(" + Variable.ncPackedDataType.ToString() + ")" );
						}
						break;
					case NetCDFInterop.NcType.NC_FLOAT:
						if( ( retVal = NetCDFInterop.NetCDF.nc_put_vara_float( ncId, varId, start, count, data.dSingle ) ) != 0 )
						{
							throw new Exception( ErrMess + "(" + Variable.ncPackedDataType.ToString() + ")" );
						}
						break;
					case NetCDFInterop.NcType.NC_INT:
						if( ( retVal = NetCDFInterop.NetCDF.nc_put_vara_int( ncId, varId, start, count, data.dInt ) ) != 0 )
						{
							throw new Exception( ErrMess + "(" + Variable.ncPackedDataType.ToString() + ")" );
						}
						break;
					case NetCDFInterop.NcType.NC_SHORT:
						if( ( retVal = NetCDFInterop.NetCDF.nc_put_vara_short( ncId, varId, start, count, data.dShort ) ) != 0 )
						{
							throw new Exception( ErrMess + "(" + Variable.ncPackedDataType.ToString() + ")" );
						}
						break;
				}
				return 0;
			}
			catch( Exception ex )
			{
				MessageBox.Show( ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
				return -1;
			}
			finally
			{
				NetCDFInterop.NetCDF.nc_enddef( ncId );
			}
		}

		/// <summary>
		/// Enters define mode and stores Attr as a single value of its ncType, parsing Value from
		/// text for numeric types. Writing an existing attribute name replaces it. Returns 0 or -1,
		/// and returns 0 without writing for types outside the switch. The nc_redef result is
		/// ignored, so calling this while already in define mode still proceeds.
		/// </summary>
		public static int writeAttribute( string ncFileName, int ncId, int varId, ref NcAttribute Attr )
		{
			try
			{
				NetCDFInterop.NetCDF.nc_redef( ncId );
				string ErrMess = "Error while writing attribute " + Attr.name + " in Netcdf file " + ncFileName + ":writeAttribute01";
				string Val;
				switch( Attr.ncType )
				{
					case NetCDFInterop.NcType.NC_CHAR:
						Val = Attr.Value;
						if( NetCDFInterop.NetCDF.nc_put_att_text( ncId, varId, Attr.name, Val ) != 0 )
						{
							throw new Exception( ErrMess );
						}
						break;
					case NetCDFInterop.NcType.NC_DOUBLE:
						Val = Attr.Value;
						double[] dVal = new double[ 1 ];
						// Parsing uses the current culture, matching the ToString that
						// readAttribute used to produce Value.
						if( !double.TryParse( Val, out dVal[ 0 ] ) )
						{
							throw new Exception( ErrMess + " on converting to double" );
						}
						if( NetCDFInterop.NetCDF.nc_put_att_double( ncId, varId, Attr.name, dVal ) != 0 )
						{
							throw new Exception( ErrMess );
						}
						break;
					case NetCDFInterop.NcType.NC_FLOAT:
						Val = Attr.Value;
						float[] sVal = new float[1];
						if(!float.TryParse( Val, out sVal[ 0 ] ))
						{
							throw new Exception( ErrMess + " on converting to float" );
						}
						if( NetCDFInterop.NetCDF.nc_put_att_float( ncId, varId, Attr.name, sVal ) != 0 )
						{
							throw new Exception( ErrMess );
						}
						break;
					case NetCDFInterop.NcType.NC_INT:
						Val = Attr.Value;
						int[] iVal = new int[ 1 ];
						if( !int.TryParse( Val, out iVal[ 0 ] ) )
						{
							throw new Exception( ErrMess + " on converting to int" );
						}
						if( NetCDFInterop.NetCDF.nc_put_att_int( ncId, varId, Attr.name, iVal ) != 0 )
						{
							throw new Exception( ErrMess );
						}
						break;
					case NetCDFInterop.NcType.NC_SHORT:
						Val = Attr.Value;
						Int16[] i2Val = new Int16[ 1 ];
						// Text outside Int16 range, such as "40000", fails here and throws with
						// the conversion message.
						if( !Int16.TryParse( Val, out i2Val[ 0 ] ) )
						{
							throw new Exception( ErrMess +  " on converting to short" );
						}
						
						if( NetCDFInterop.NetCDF.nc_put_att_short( ncId, varId, Attr.name, i2Val ) != 0 )
						{
							throw new Exception( ErrMess );
						}
						break;
					case NetCDFInterop.NcType.NC_BYTE:
						Val = Attr.Value;
						SByte[] i1Val = new SByte[ 1 ];
						if( !SByte.TryParse( Val, out i1Val[ 0 ] ) )
						{
							throw new Exception( ErrMess + " on converting to sbyte" );
						}
						if( NetCDFInterop.NetCDF.nc_put_att_schar( ncId, varId, Attr.name, i1Val ) != 0 )
						{
							throw new Exception( ErrMess );
						}
						break;
				}
				return 0;
			}
			catch( Exception ex )
			{
				MessageBox.Show( ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
				return -1;
			}
			finally
			{
				// Always leaves define mode, so writeVariable's put calls that follow its
				// attribute loop run in data mode.
				NetCDFInterop.NetCDF.nc_enddef( ncId );
			}
		}
	}
}
