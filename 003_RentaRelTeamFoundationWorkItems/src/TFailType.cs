/*
 * Declares four comparison kinds: greater than, less than, equals, not equals.
 */
namespace RentaRel.TeamFoundation.WorkItems
{
	enum TFailType
	{
		foGreaterThan,
		foLessThan,
		foEquals,
		foNotEquals
	};


}
