using System;

namespace Pelmemex.BioMark.BiomarkC19I
{
    /// <summary>
    /// A range of values whose ends are each open or closed. For example, "(3,999]" leaves out 3
    /// and takes 999, and "[1,1]" takes 1.
    /// </summary>
    public struct Interval<T> where T : IComparable<T>
    {
        private readonly T left;
        private readonly T right;
        private readonly IntervalType leftType;
        private readonly IntervalType rightType;

        public Interval(T left, T right, IntervalType leftType, IntervalType rightType)
        {
            this.left = left;
            this.right = right;
            this.leftType = leftType;
            this.rightType = rightType;
        }

        public bool Contains(T value)
        {
            int fromLeft = value.CompareTo(left);
            int toRight = value.CompareTo(right);
            bool afterLeft = leftType == IntervalType.Closed ? fromLeft >= 0 : fromLeft > 0;
            bool beforeRight = rightType == IntervalType.Closed ? toRight <= 0 : toRight < 0;
            return afterLeft && beforeRight;
        }
    }
}
