/*
 * Creates XCP parameter objects for descriptors. Value-backed parameters get a value cache bound
 * to the concrete Session. IsCompatibleWithSession tells whether a given session can be used with
 * this builder.
 */
using System.Diagnostics.CodeAnalysis;
using Obtanix.DataAccess;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;

namespace Obtanix.Xcp
{
	/// <summary>
	/// The parameter builder class.
	/// </summary>
	[SuppressMessage( "ReSharper", "InconsistentNaming" )]
	[SuppressMessage( "ReSharper", "UnusedMember.Global" )]
	internal class ParameterBuilder : IParameterBuilder
	{
		#region Public Methods

		public IBasicParameter Parameter( ParameterDescriptor descriptor, ISession session, IParameterDocument paramDocument )
		{
			// The session must be a Session; any other ISession makes this cast throw
			// InvalidCastException. Each call creates a new value cache.
			return new BasicParameter(
				new BasicParameterValueCache( (Session) session, descriptor ),
				descriptor,
				paramDocument
			);
		}

		public IArrayParameter ArrayParameter( ParameterDescriptor descriptor, ISession session, IParameterDocument paramDocument )
		{
			return new ArrayParameter(
				new ArrayParameterValueCache( (Session) session, descriptor ),
				descriptor,
				paramDocument
			);
		}

		public IEventStatusParameter EventStatusParameter( EventStatusDescriptor descriptor, ISession session )
		{
			return new EventStatusParameter( (Session) session, descriptor );
		}

		public ILogicManagerParameter LogicManagerParameter( LogicManagerDescriptor descriptor, ISession session, IParameterDocument paramDocument )
		{
			throw new System.NotImplementedException();
		}

		public StructureParameter StructureParameter( StructureParameterDescriptor descriptor, ISession session, IParameterDocument paramDocument )
		{
			throw new System.NotImplementedException();
		}

		public bool IsCompatibleWithSession( ISession session )
		{
			// Subclasses of Session also pass this check.
			return ( session is Session );
		}

		#endregion
	}
}
