/*
 * Untyped delegate shapes: a no-argument factory, one-argument getter and parser, and two-argument
 * setter and item adder.
 */
namespace Json.Core.Utils
{
	public delegate object GenericCreator();
	public delegate object GenericGetter(object obj);
	public delegate void GenericSetter(object target,  object value);
	public delegate object GenericParser( object data );
	public delegate void GenericItemAdder(object target, object item);
}
