/*
 * Data-free marker for a property or field, one per member.
 */
using System;

namespace Json
{
	[AttributeUsage( AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false )]
	public class JsonSkipAttribute : Attribute
	{
		public JsonSkipAttribute() { }
	}
}
