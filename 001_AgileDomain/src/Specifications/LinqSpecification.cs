using System;
using System.Linq;
using System.Linq.Expressions;

namespace Agile.Domain.Specifications
{

	/// <summary>
	/// An implementation of the Specification pattern (as expressed in Domain Driven Design) using generics, and explicitly
	/// for use with the .NET Expression class, for easier mix-and-match use with Linq.
	/// </summary>
	/// <typeparam name="T">The type of object in which this is to be a specification for.</typeparam>
	/// <see cref="http://en.wikipedia.org/wiki/Specification_pattern"/>
	public abstract class LinqSpecification<T>
	{
        /// <summary>
        /// Compilation is deferred so the abstract MatchingCriteria is not read from the base
        /// constructor, before the derived class has set its fields. It then runs once per
        /// instance.
        /// </summary>
        protected LinqSpecification()
        {
            lazyCompiledMatchingCriteria = new Lazy<Func<T, bool>>(Compile);
        }

		/// <summary>
		/// Defines the in-code matching requirement
		/// </summary>
		public abstract Expression<Func<T, bool>> MatchingCriteria { get; }

		/// <summary>
		/// Casts specification to a lambda, enabling use for filtering
		/// </summary>
		/// <param name="spec"></param>
		/// <returns></returns>
		public static implicit operator Expression<Func<T, bool>>(LinqSpecification<T> spec)
		{
			return spec.MatchingCriteria;
		}

		/// <summary>
		/// Casts specification to a lambda, enabling use for filtering
		/// </summary>
		/// <param name="spec"></param>
		/// <returns></returns>
		public static implicit operator Func<T, bool>(LinqSpecification<T> spec)
		{
			// Returns the cached compiled delegate, so repeated conversions do not recompile.
			return spec.lazyCompiledMatchingCriteria.Value;
		}

		/// <summary>
		/// Overloaded AND operator to allow and-ing specifications
		/// </summary>
		/// <param name="specification1"></param>
		/// <param name="specification2"></param>
		/// <returns></returns>
		/// <example>
		/// var facultySpec = new EmployeesByFacultySpecification( "IS" );
		/// var statusSpec = new EmployeesByStatusSpecification( EmployeeStatus.Active );
		///	this.employees = MockEmployeeRepository.AsQueryable().Where( ( facultySpec & statusSpec ).MatchingCriteria ).ToArray();
		/// </example>
		public static LinqSpecification<T> operator &(LinqSpecification<T> specification1, LinqSpecification<T> specification2)
		{
			// Both operands must be non-null; their expressions are reused, not copied.
			var leftSide = new LinqAdHocSpecification<T>(specification1.MatchingCriteria);
			var rightSide = new LinqAdHocSpecification<T>(specification2.MatchingCriteria);

			// The two lambdas have separate parameter objects, so the right one is invoked with
			// the left one's parameter instead of having its body merged in.
			var invokedExpression = Expression.Invoke(rightSide.MatchingCriteria, leftSide.MatchingCriteria.Parameters.Cast<Expression>());

			// AndAlso short-circuits, so the right criteria run only when the left is true.
			// Example: a & b gives x => a(x) && b(x).
			var result = Expression.Lambda<Func<T, bool>>(Expression.AndAlso(leftSide.MatchingCriteria.Body, invokedExpression), leftSide.MatchingCriteria.Parameters);

			return new LinqAdHocSpecification<T>(result);
		}

		/// <summary>
		/// Overloaded OR operator to allow or-ing specifications
		/// </summary>
		/// <param name="specification1"></param>
		/// <param name="specification2"></param>
		/// <returns></returns>
		public static LinqSpecification<T> operator |(LinqSpecification<T> specification1, LinqSpecification<T> specification2)
		{
			var leftSide = new LinqAdHocSpecification<T>(specification1.MatchingCriteria);
			var rightSide = new LinqAdHocSpecification<T>(specification2.MatchingCriteria);

			var invokedExpression = Expression.Invoke(rightSide.MatchingCriteria, leftSide.MatchingCriteria.Parameters.Cast<Expression>());

			// OrElse evaluates the right criteria only when the left is false.
			var result = Expression.Lambda<Func<T, bool>>(Expression.OrElse(leftSide.MatchingCriteria.Body, invokedExpression), leftSide.MatchingCriteria.Parameters);

			return new LinqAdHocSpecification<T>(result);
		}

		/// <summary>
		/// Overloaded NOT operator to allow "not-ing" specifications
		/// </summary>
		/// <param name="specification"></param>
		/// <returns></returns>
		public static LinqSpecification<T> operator !(LinqSpecification<T> specification)
		{
			// Keeps the original parameters, so the negated body needs no rewriting. Wrapped first,
			// as & and | do, so Body and Parameters come from one read of MatchingCriteria.
			specification = new LinqAdHocSpecification<T>(specification.MatchingCriteria);
			return new LinqAdHocSpecification<T>(Expression.Lambda<Func<T, bool>>(Expression.Not(specification.MatchingCriteria.Body),
				specification.MatchingCriteria.Parameters));
		}

        /// <summary>
        /// Runs the compiled delegate in memory. SatisfyingElementsFrom instead hands the
        /// expression to the query provider.
        /// </summary>
        public bool IsSatisfiedBy(T item)
        {
            return lazyCompiledMatchingCriteria.Value(item);
        }

        private Func<T, bool> Compile()
        {
            return MatchingCriteria.Compile();
        }

        readonly Lazy<Func<T, bool>> lazyCompiledMatchingCriteria;

        public IQueryable<T> SatisfyingElementsFrom(IQueryable<T> candidates)
        {
            // Passing the expression tree, not the delegate, lets a query provider translate the
            // criteria.
            return candidates.Where(MatchingCriteria).AsQueryable();
        }

	}

    /// <summary>
    /// Wraps a ready-made expression; &amp;, | and ! return this type.
    /// </summary>
    public class LinqAdHocSpecification<T> : LinqSpecification<T>
    {
        readonly Expression<Func<T, bool>> _matchingCriteria;

        public LinqAdHocSpecification(Expression<Func<T, bool>> matchingCriteria)
        {
            _matchingCriteria = matchingCriteria;
        }

        public override Expression<Func<T, bool>> MatchingCriteria
        {
            get { return _matchingCriteria; }
        }
    }
}
