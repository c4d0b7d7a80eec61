/*
 * Per-member settings for a property or field, at most one per member, with string options and a
 * skip depth.
 */
using System;

namespace Json
{
	[AttributeUsage( AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false )]
	public class JsonAttribute : Attribute
	{
		public string PropertyName { get; set; }
		public string Tags { get; set; }
		public string SkipKeys { get; set; }
		public string SkipTags { get; set; }
		public int SkipDepth { get; set; }

		public JsonAttribute()
		{
			// Defaults to int.MaxValue instead of 0.
			SkipDepth = int.MaxValue;
		}

		public JsonAttribute( string propertyName )
		{
			PropertyName = propertyName;
			SkipDepth = int.MaxValue;
		}
	}
}
