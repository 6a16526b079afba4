/*
 * Base classes for protobuf-message parsers: ParseProtoBufData forwards through Parse to the
 * generic subclass's ParseProtoBufDataImpl, which each concrete parser supplies; only subclasses
 * can set _entryData, and EntryData returns a copy of it.
 */
using Google.Protobuf;
using Torritix.Client.Framework.Common;
using Torritix.TechHub.Sdk.Common.Identifiers;

namespace Torritix.DataVault.DataProfile {

	public static class DataProfileExport
	{
		public static ILog Log;
	}

	public enum ParserResult
	{
		ParserSuccess,
		ParserSkip,
		ParserError,
		ParserNotSupported
	}

	public abstract class EntryDataBase
	{
		public ParserResult ParseProtoBufData(IMessage data, ulong collectionTime, ItemId itemId, ref uint index)
		{
			var result = Parse(data, collectionTime, itemId, ref index);
			// Callers never see ParserNotSupported from here; it is reported as ParserError.
			return result == ParserResult.ParserNotSupported ? ParserResult.ParserError : result;
		}

		/// <summary>
		/// Being private protected, this can't be overridden outside this assembly, so other
		/// assemblies can only subclass EntryDataBase&lt;T&gt;.
		/// </summary>
		private protected abstract ParserResult Parse(IMessage data, ulong collectionTime, ItemId itemId, ref uint index);
	}

	public abstract class EntryDataBase<T> : EntryDataBase where T : struct
	{
		protected T _entryData;

		public T EntryData => _entryData;

		private protected override ParserResult Parse(IMessage data, ulong collectionTime, ItemId itemId, ref uint index) =>
			ParseProtoBufDataImpl(data, collectionTime, itemId, ref index);

		protected abstract ParserResult ParseProtoBufDataImpl(IMessage data, ulong collectionTime, ItemId itemId, ref uint index);
	}
}
