/*
 * Finds a point near P that an agent of a given radius can occupy around a segment AB inflated by
 * that radius. The free boundary has three pieces: the straight edge A1B1 offset from AB along
 * unitNormal, and a quarter arc around each of A and B. Setup stores the segment, turns P into one
 * parameter in [0,1] per piece, and reopens all three pieces. AddStadiumConstraint and
 * AddLineConstraint then add blocked parameter intervals to rangeAB, rangeA and rangeB, and clear
 * the matching hasSolution flag when a piece is fully blocked. Result moves each parameter out of
 * any blocked interval it falls in and returns the candidate nearest P, or NaN. Setup calls Clear
 * before anything else, so a reused instance starts from open ranges.
 */
using UnityEngine;

using System;

using NavAI.Collections;
using NavAI.Geometry;

namespace NavAI
{
    /// <summary>
    /// PointFinder aims to find a free point closest to a given point around a segment inflated by a radius.
    /// </summary>
    internal class PointFinder
    {
        /// <summary>
        /// Tolerance for treating cross products as zero, meaning parallel or collinear lines.
        /// </summary>
        private const float EPSILON = 1e-4f;

        // Result
        public float tAB, tA, tB;
        /// <summary>
        /// sqrDiameter is ( 2r )², e.g. r = 0.5 gives 1; it bounds which obstacles can reach an end
        /// circle.
        /// </summary>
        public float radius, sqrRadius, sqrDiameter;

        /// <summary>
        /// True while some part of the straight edge is still open. It is cleared when a cut leaves
        /// rangeAB with no more than its two starting entries, or when a constraint blocks the
        /// whole edge outright. Setup sets it back to true.
        /// </summary>
        public bool hasSolutionAB;
        /// <summary>
        /// Same flag for the quarter arc around A. Its parameter runs from 0 at A1 to 1 at the
        /// point one radius behind A, along -AB.
        /// </summary>
        public bool hasSolutionA;
        /// <summary>
        /// Same flag for the quarter arc around B. Its parameter runs from 0 at B1 to 1 at the
        /// point one radius beyond B, along +AB.
        /// </summary>
        public bool hasSolutionB;

        /// <summary>
        /// A0 and B0 are the segment ends; A1 and B1 are the same ends pushed radius along
        /// unitNormal, the free edge that tAB measures along.
        /// </summary>
        public Vector2 P;

        public Vector2 A0;
        public Vector2 B0;
        /// <summary>
        /// A1 is where the edge parameter starts, so an edge point is A1 + t·AB. For example, t =
        /// 0.5 is the midpoint of the segment shifted by radius along unitNormal.
        /// </summary>
        public Vector2 A1;
        public Vector2 B1;

        // Precomputed values
        public Vector2 unitAB, unitNormal, AB;

        // Constraint Range
        public RangeList<float> rangeAB, rangeA, rangeB;

        /// <summary>
        /// Each range list starts with everything below 0 and everything above 1 blocked, so only
        /// parameters in [0,1] are open. These are the same entries Clear restores.
        /// </summary>
        public PointFinder()
        {
            rangeAB = new RangeList<float>();
            rangeAB.Add( float.NegativeInfinity, 0f );
            rangeAB.Add( 1f, float.PositiveInfinity );

            rangeA = new RangeList<float>();
            rangeA.Add( float.NegativeInfinity, 0f );
            rangeA.Add( 1f, float.PositiveInfinity );

            rangeB = new RangeList<float>();
            rangeB.Add( float.NegativeInfinity, 0f );
            rangeB.Add( 1f, float.PositiveInfinity );
        }
        /// <summary>
        /// Result might be NaN.
        /// </summary>
        public Vector2 Result
        {
            get
            {
                // Picks the nearest of the edge and the two end arcs that are still open; NaN when
                // all are blocked.
                return CalculateResult( tAB );
            }
        }

        /// <summary>
        /// True while at least one of the three pieces still has an open parameter. CalculateResult
        /// and AddStadiumConstraint both stop early when it is false.
        /// </summary>
        public bool HasSolution
        {
            get { return ( hasSolutionA || hasSolutionB || hasSolutionAB ); }
        }

        /// <summary>
        /// Resets the ranges, then finds for P its clamped projection tAB on AB and its angle
        /// parameters tA and tB on the end circles.
        /// </summary>
        public void Setup( Vector2 A, Vector2 B, float radius, Vector2 P )
        {
            // Must run first. The range lists keep every interval added by earlier constraints,
            // and without this reset a new query would inherit them.
            Clear();

            Vector2 AB = B - A;
            Vector2 unitAB = AB.Normalized;
            Vector2 alongAB = unitAB * radius;
            // unitNormal sets the side on which the free edge and both arc parameters start. Every
            // later Det sign test, here and in CutCircleA and CutCircleB, is measured against it.
            Vector2 unitNormal = -unitAB.Perpendicular;
            Vector2 normalA = unitNormal * radius;

            // B1 - A1 equals AB, so A1 + t·AB runs from A1 at t = 0 to B1 at t = 1.
            Vector2 A1 = A + normalA;
            Vector2 B1 = B + normalA;

            this.P = P;

            this.A0 = A;
            this.B0 = B;

            this.A1 = A1;
            this.B1 = B1;

            // E.g. A = ( 0,0 ), B = ( 10,0 ), P = ( 4,3 ) gives 40 / 100 = 0.4; a zero-length AB
            // divides by zero here.
            this.tAB = Math.Clamp01( Vector2.Dot( P - A, AB ) / Vector2.Dot( AB, AB ) );
            this.radius = radius;
            this.sqrRadius = radius * radius;
            // ( 2r )² is the squared distance within which a circle of radius r around a segment
            // end can meet a capsule or circle of radius r. It is the threshold used with
            // SquareDistanceToSegment and CirclePoints.
            this.sqrDiameter = 4 * radius * radius;
            // All three pieces start open for the new query; only the constraints change these
            // flags afterwards.
            this.hasSolutionAB = true;
            this.hasSolutionA = true;
            this.hasSolutionB = true;

            this.AB = AB;
            this.unitAB = unitAB;
            this.unitNormal = unitNormal;

            // AT lies on the circle of radius r around A, in the direction of P, so w below is
            // that direction scaled to length radius. v is built the same way for B.
            Vector2 AP = P - A;
            Vector2 unitAP = AP.Normalized;
            Vector2 AT = A + unitAP * radius;
            Vector2 BP = P - B;
            Vector2 unitBP = BP.Normalized;
            Vector2 BT = B + unitBP * radius;

            Vector2 w = AT - A;
            Vector2 v = BT - B;
            // The dot and cross products with unitNormal are radius times the cosine and sine of
            // the angle from unitNormal. For example, P straight along unitNormal from A gives det
            // = 0 and tA = 0. P at 30° from unitNormal on the arc side gives a cross product of
            // radius·0.5, so tA = 0.5.
            float proj = Vector2.Dot( w, unitNormal );
            float det = Vector2.Det( w, unitNormal );
            float proj2 = Vector2.Dot( v, unitNormal );
            float det2 = Vector2.Det( v, unitNormal );

            // Angle A
            if ( proj >= 0f && det <= 0f )
            {
                // When P lies on the normal side of A, the cross product divided by radius works
                // as a sine in [0,1] on the arc.
                tA = -det / radius;
            }
            else
            {
                // Otherwise snaps to the arc end nearer to P: 0 at the normal point A1, 1 at the
                // point behind A along -AB.
                tA = ( Vector2.SquareDistance( P, A1 ) < Vector2.SquareDistance( P, A - alongAB ) ? 0 : 1 );
            }

            // Angle B
            if ( proj2 >= 0f && det2 >= 0f )
            {
                // Sign is opposite to the A case because the B arc lies on the other side of
                // unitNormal. Here a positive cross product is the sine.
                tB = det2 / radius;
            }
            else
            {
                // Mirrors the A case; 1 now means the point beyond B along +AB.
                tB = ( Vector2.SquareDistance( P, B1 ) < Vector2.SquareDistance( P, B + alongAB ) ? 0 : 1 );
            }
        }

        /// <summary>
        /// Restores each list to only the two entries blocking below 0 and above 1. The hasSolution
        /// flags and the parameters are left unchanged, which is why Setup sets them itself after
        /// calling this.
        /// </summary>
        public void Clear()
        {
            rangeAB.Clear();
            rangeAB.Add( float.NegativeInfinity, 0f );
            rangeAB.Add( 1f, float.PositiveInfinity );

            rangeA.Clear();
            rangeA.Add( float.NegativeInfinity, 0f );
            rangeA.Add( 1f, float.PositiveInfinity );

            rangeB.Clear();
            rangeB.Add( float.NegativeInfinity, 0f );
            rangeB.Add( 1f, float.PositiveInfinity );
        }

        /// <summary>
        /// Narrows the three candidate regions against a capsule around C0D0 of the same radius;
        /// returns false once none is left.
        /// </summary>
        public bool AddStadiumConstraint( Vector2 C0, Vector2 D0 )
        {
            // Returns at once if an earlier constraint already removed every solution.
            if ( !HasSolution ) { return false; }

            // CN is the capsule's half-width vector, and C1 and C2 are C0 pushed radius to either
            // side. The capsule's straight sides are therefore C1 + u·CD and C2 + u·CD for u in
            // [0,1], and its caps are circles of radius r around C0 and D0.
            Vector2 CD = D0 - C0;
            Vector2 unitCD = CD.Normalized;
            Vector2 CN = -unitCD.Perpendicular * radius;
            Vector2 C1 = C0 + CN;
            Vector2 C2 = C0 - CN;

            // Kept only to compare with the new flags for the debug logging at the end.
            bool hadSolutionB = this.hasSolutionB;
            bool hadSolutionA = this.hasSolutionA;

            // The edge is cut by gathering up to six edge parameters where A1 + t·AB meets the
            // capsule: n and o on the straight sides, p and q on the cap around C0, and m and r on
            // the cap around D0. Any of them can be NaN when there is no such crossing.
            if ( hasSolutionAB )
            {
                float n;
                float o;
                float p;
                float q;
                float m;
                float r;

                Vector2 e = A1 - C1;
                Vector2 f = A1 - C2;

                // det near zero means the edge runs parallel to the capsule sides. That case is
                // handled apart because the crossing formula in the other branch divides by det.
                float det = Vector2.Det( AB, CD );

                // See line-line intersection
                if ( Math.Abs( det ) <= EPSILON )
                {
                    n = float.NaN;
                    o = float.NaN;

                    // A1 is tested against the line through C1 first, then against the line
                    // through C2. If A1 lies on neither, the parallel edge never crosses a side,
                    // so n and o stay NaN and only the cap roots below can cut.
                    if ( Math.Abs( Vector2.Det( AB, e ) ) > EPSILON || Math.Abs( Vector2.Det( CD, e ) ) > EPSILON )
                    {
                        if ( Math.Abs( Vector2.Det( AB, f ) ) > EPSILON || Math.Abs( Vector2.Det( CD, f ) ) > EPSILON ) // no solution
                        {
                            n = float.NaN;
                            o = float.NaN;
                        }
                        else
                        {
                            // The parameter along AB is read from one coordinate: the x ratio is
                            // used unless AB.x is zero, in which case the y ratio is used. On this
                            // line the overlap runs from C2 to the far end D0 - CN.
                            if ( AB.x != 0 )
                            {
                                n = ( C2 - A1 ).x / AB.x;
                                o = ( D0 - CN - A1 ).x / AB.x;
                            }
                            else
                            {
                                n = ( C2 - A1 ).y / AB.y;
                                o = ( D0 - CN - A1 ).y / AB.y;
                            }
                            // Puts the larger value first; min and max are taken over all six
                            // values below, so this order only decides the clamped pair.
                            if ( o > n )
                            {
                                float swap = n;
                                n = o;
                                o = swap;
                            }
                            // Clamping keeps a collinear overlap that reaches past A1 or B1 within
                            // the edge's own [0,1].
                            n = Math.Clamp01( n );
                            o = Math.Clamp01( o );
                        }
                    }
                    else
                    {
                        // Here the edge lies on the line through C1. The ratios are taken the same
                        // way as in the C2 case.
                        if ( AB.x != 0 )
                        {
                            n = ( C1 - A1 ).x / AB.x;
                            o = ( D0 - A0 ).x / AB.x;
                        }
                        else
                        {
                            n = ( C1 - A1 ).y / AB.y;
                            o = ( D0 - A0 ).y / AB.y;
                        }
                        if ( o > n )
                        {
                            float swap = n;
                            n = o;
                            o = swap;
                        }
                        n = Math.Clamp01( n );
                        o = Math.Clamp01( o );
                    }
                }
                else
                {
                    // Parameters where the edge meets each side of the capsule; NaN where the
                    // crossing lies outside the capsule side.
                    float t = Vector2.Det( AB, e ) / det;
                    n = ( t >= 0f && t <= 1f ) ? Vector2.Det( CD, e ) / det : float.NaN;

                    // Same crossing test for the side through C2, using f = A1 - C2 in place of e.
                    float j = Vector2.Det( AB, f ) / det;
                    o = ( j >= 0f && j <= 1f ) ? Vector2.Det( CD, f ) / det : float.NaN;
                }

                // Each cap is solved as a quadratic in the edge parameter. |A1 + t·AB - C0|² = r²
                // expands to xx·t² + 2·xy·t + yy = 0, with r² already subtracted in yy. For
                // example, A1 = ( 0,0 ), AB = ( 10,0 ), C0 = ( 5,0 ), r = 1 gives xy = -50, yy =
                // 24 and discriminant 100, so p = 0.4 and q = 0.6.
                Vector2 AC0 = A1 - C0;

                float sR = sqrRadius;
                float _xx = Vector2.Dot( AB, AB );
                float _xy = Vector2.Dot( AB, AC0 );
                float _yy = Vector2.Dot( AC0, AC0 ) - sR;
                // Quadratic for where A1 + t·AB enters the circle of radius r around C0; p and q
                // are its roots.
                float discriminant = _xy * _xy - _xx * _yy;

                // A negative discriminant means the edge line misses this cap. Both roots are then
                // NaN and drop out of the min and max below.
                if ( discriminant < 0 )
                {
                    p = float.NaN;
                    q = float.NaN;
                }
                else
                {
                    discriminant = Math.Sqrt( discriminant );
                    p = ( -_xy - discriminant ) / _xx;
                    q = ( -_xy + discriminant ) / _xx;
                }

                // Same quadratic for the cap around D0. _xx is reused because it depends only on
                // AB.
                Vector2 AD0 = A1 - D0;

                _xy = Vector2.Dot( AB, AD0 );
                _yy = Vector2.Dot( AD0, AD0 ) - sR;
                discriminant = _xy * _xy - _xx * _yy;

                if ( discriminant < 0 )
                {
                    m = float.NaN;
                    r = float.NaN;
                }
                else
                {
                    discriminant = Math.Sqrt( discriminant );
                    m = ( -_xy - discriminant ) / _xx;
                    r = ( -_xy + discriminant ) / _xx;
                }

                // Comparisons with NaN are false, so NaN candidates never change s or l; an
                // infinite result means no candidate was set.
                float s = float.PositiveInfinity; // min
                float l = float.NegativeInfinity; // max

                if ( s > n ) { s = n; }
                if ( s > o ) { s = o; }
                if ( s > p ) { s = p; }
                if ( s > q ) { s = q; }
                if ( s > m ) { s = m; }
                if ( s > r ) { s = r; }

                if ( l < n ) { l = n; }
                if ( l < o ) { l = o; }
                if ( l < p ) { l = p; }
                if ( l < q ) { l = q; }
                if ( l < m ) { l = m; }
                if ( l < r ) { l = r; }

                s = float.IsInfinity( s ) ? float.NaN : s;
                l = float.IsInfinity( l ) ? float.NaN : l;

                // The edge parameters from the smallest to the largest hit are cut as one blocked
                // interval.
                if ( !float.IsNaN( s ) && !float.IsNaN( l ) )
                {
                    // Roots outside [0,1] are passed unchanged; the starting entries already block
                    // everything beyond 0 and 1.
                    hasSolutionAB = CutAB( s, l );
                }
            }

            // B_result

            if ( hasSolutionB )
            {
                // If the obstacle starts exactly at B, its direction alone decides how much of the
                // B arc stays free.
                if ( C0 == B0 )
                {
                    // proj is the cosine between the obstacle's direction and unitNormal. When it
                    // is zero or positive, the obstacle leaves B into the normal side and the
                    // whole B arc is blocked.
                    float proj = Vector2.Dot( CD.Normalized, unitNormal );

                    if ( proj >= 0f )
                    {
                        hasSolutionB = false;
                    }
                    else
                    {
                        float det = Vector2.Det( unitCD, unitNormal );

                        if ( det <= 0f )
                        {

                        }
                        else
                        {
                            // Blocks from -proj up to 1 in the sine parameter. For example, CD at
                            // 120° from unitNormal gives proj = -0.5 and cuts [0.5, 1].
                            rangeB.Add( -proj, 1f );
                            hasSolutionB = ( rangeB.Count > 2 );
                        }
                    }
                }
                else if ( Point.SquareDistanceToSegment( B0, C0, D0 ) <= sqrDiameter )
                {
                    // The obstacle's C1 side, C1 + t·CD, is solved against the circle of radius r
                    // around B0. This gives a·t² + 2·b·t + c = 0 with d = b² - a·c, so the roots
                    // are ( -b ± √d ) / a.
                    Vector2 BC = C1 - B0;
                    float a = Vector2.Dot( CD, CD );
                    float b = Vector2.Dot( CD, BC );
                    float c = Vector2.Dot( BC, BC ) - sqrRadius;
                    float d = b * b - a * c;

                    // If the C1 side misses the circle around B, the opposite C2 side is tested in
                    // its place.
                    if ( d < 0 )
                    {
                        // calculate new BC
                        Vector2 E = C2 - B0;
                        b = Vector2.Dot( CD, E );
                        c = Vector2.Dot( E, E ) - sqrRadius;
                        d = b * b - a * c;

                        if ( d < 0 ) // no intersection
                        {
                            // Neither side line crosses the circle around B. When the cross
                            // product of E and CD is non-negative, the arc is instead cut by the
                            // chords where that circle meets the cap circles around C0 and D0.
                            if ( Vector2.Det( E, CD ) >= 0f )
                            {
                                // cut C B
                                if ( CirclePoints( B0, C0, out Vector2 x1, out Vector2 x2 ) )
                                {
                                    CutCircleB( x1, x2 );
                                }
                                // cut B D
                                if ( CirclePoints( B0, D0, out Vector2 x3, out Vector2 x4 ) )
                                {
                                    CutCircleB( x4, x3 );
                                }
                            }
                        }
                        else if ( d == 0 ) // tangential intersection ( 1 point )
                        {
                            if ( Vector2.Det( E, CD ) >= 0f )
                            {
                                // There is a single touching point at t = -b / a. Before the side
                                // ( t < 0 ) only the C0 cap can cut, past it only the D0 cap can
                                // cut, and on the side itself the touch clears the whole B arc.
                                float t = -b / a;
                                if ( t < 0 )
                                {
                                    if ( CirclePoints( B0, C0, out Vector2 s, out Vector2 r ) )
                                    {
                                        CutCircleB( r, s );
                                    }
                                }
                                else if ( t > 1 )
                                {
                                    if ( CirclePoints( B0, D0, out Vector2 s, out Vector2 r ) )
                                    {
                                        CutCircleB( r, s );
                                    }
                                }
                                else
                                {
                                    hasSolutionB = false; // closest point
                                }
                            }
                        }
                        else // intersects in 2 distinct points
                        {
                            // There are two crossings with the C2 side. Each root inside [0,1] is
                            // a real crossing point, and a root outside that range is replaced by
                            // where the circle meets the cap at that end.
                            d = Math.Sqrt( d );
                            float t0 = ( -b - d ) / a;
                            float t1 = ( -b + d ) / a;

                            if ( t0 >= 0f && t0 <= 1f ) // in CD
                            {
                                Vector2 x1 = C2 + CD * t0;

                                if ( t1 >= 0f && t1 <= 1f ) // in CD too
                                {
                                    Vector2 x2 = C2 + CD * t1;
                                    CutCircleB( x1, x2 );
                                }
                                else
                                {
                                    // The second crossing falls past D0, since t1 > t0 here, so
                                    // the blocked arc ends where the circle around B meets the D0
                                    // cap.
                                    if ( CirclePoints( B0, D0, out Vector2 x2, out Vector2 x3 ) )
                                    {
                                        CutCircleB( x1, x3 );
                                    }
                                }
                            }
                            else if ( t1 >= 0f && t1 <= 1f ) // only in CD
                            {
                                // Only the later crossing is on the side. The earlier root is
                                // below 0, so the arc starts at the C0 cap crossing.
                                Vector2 x1 = C2 + CD * t1;
                                if ( CirclePoints( B0, C0, out Vector2 x2, out Vector2 x3 ) )
                                {
                                    CutCircleB( x2, x1 );
                                }
                            }
                            else // Not visible in segment
                            {
                                // Check circle's edge
                                if ( CirclePoints( B0, C0, out Vector2 x1, out Vector2 x2 ) )
                                {
                                    CutCircleB( x1, x2 );
                                }
                                if ( CirclePoints( B0, D0, out Vector2 x3, out Vector2 x4 ) )
                                {
                                    CutCircleB( x3, x4 );
                                }
                            }
                        }
                    }
                    else if ( d == 0 ) // tangential intersection ( 1 point )
                    {
                        // Same touching case as above, now for the C1 side. The cross product sign
                        // is tested the other way round because C1 is on the opposite side of the
                        // capsule from C2.
                        if ( Vector2.Det( BC, CD ) <= 0f )
                        {
                            float t = -b / a;
                            if ( t < 0 )
                            {
                                if ( CirclePoints( B0, C0, out Vector2 s, out Vector2 r ) )
                                {
                                    CutCircleB( s, r );
                                }
                            }
                            else if ( t > 0 )
                            {
                                if ( CirclePoints( B0, D0, out Vector2 s, out Vector2 r ) )
                                {
                                    CutCircleB( r, s );
                                }
                            }
                            else
                            {
                                hasSolutionB = false; // closest point
                            }
                        }
                    }
                    else // intersects in 2 distinct points
                    {
                        // For example, B0 = ( 0,0 ), r = 1, C1 = ( -2,0 ) and CD = ( 4,0 ) give a
                        // = 16, b = -8, c = 3 and d = 16. So t0 = 0.25 and t1 = 0.75, the points (
                        // -1,0 ) and ( 1,0 ).
                        d = Math.Sqrt( d );
                        float t0 = ( -b - d ) / a;
                        float t1 = ( -b + d ) / a;

                        if ( t0 >= 0f && t0 <= 1f ) // in CD
                        {
                            Vector2 x1 = C1 + CD * t0;
                            if ( t1 >= 0f && t1 <= 1f ) // in CD too
                            {
                                Vector2 x2 = C1 + CD * t1;
                                // The order of the two points decides which of the arcs between
                                // them CutCircleB treats as blocked. On this side the order is x2
                                // then x1.
                                CutCircleB( x2, x1 );
                            }
                            else
                            {
                                if ( CirclePoints( B0, D0, out Vector2 x2, out Vector2 x3 ) )
                                {
                                    CutCircleB( x2, x1 );
                                }
                            }
                        }
                        else if ( t1 >= 0f && t1 <= 1f ) // only in CD
                        {
                            Vector2 x1 = C1 + CD * t1;
                            if ( CirclePoints( B0, C0, out Vector2 x2, out Vector2 x3 ) )
                            {
                                CutCircleB( x1, x3 );
                            }
                        }
                        else // Not visible in segment
                        {
                            // Check circle's edge
                            if ( CirclePoints( B0, C0, out Vector2 x1, out Vector2 x2 ) )
                            {
                                CutCircleB( x1, x2 );
                            }
                            if ( CirclePoints( B0, D0, out Vector2 x3, out Vector2 x4 ) )
                            {
                                CutCircleB( x3, x4 );
                            }
                        }
                    }
                }
            }

            // A_result

            if ( hasSolutionA )
            {
                // Mirror of the B case for an obstacle that ends exactly at A. The direction from
                // A back along the obstacle is -CD, so its cosine with unitNormal decides.
                if ( D0 == A0 )
                {
                    float proj = Vector2.Dot( -CD.Normalized, unitNormal );

                    if ( proj >= 0f )
                    {
                        hasSolutionA = false;
                    }
                    else
                    {
                        float det = Vector2.Det( -CD.Normalized, unitNormal );
                        if ( det >= 0f )
                        {

                        }
                        else
                        {
                            // As for B, this blocks from -proj up to 1 on the A arc's sine
                            // parameter.
                            rangeA.Add( -proj, 1f );
                            hasSolutionA = ( rangeA.Count > 2 );
                        }
                    }
                }
                else if ( Point.SquareDistanceToSegment( A0, C0, D0 ) <= sqrDiameter )
                {
                    // Same quadratic as for B, now against the circle of radius r around A0. The
                    // point orders passed to CutCircleA are read against its negated sine, so they
                    // do not simply copy the B code.
                    Vector2 AC = C1 - A0;
                    float a = Vector2.Dot( CD, CD );
                    float b = Vector2.Dot( CD, AC );
                    float c = Vector2.Dot( AC, AC ) - sqrRadius;
                    float d = b * b - a * c;

                    if ( d < 0f )
                    {
                        Vector2 E = C2 - A0;
                        b = Vector2.Dot( CD, E );
                        c = Vector2.Dot( E, E ) - sqrRadius;
                        d = b * b - a * c;

                        if ( d < 0 ) // no intersection
                        {
                            // Cut two circles
                            if ( Vector2.Det( E, CD ) >= 0f )
                            {
                                if ( CirclePoints( A0, C0, out Vector2 x1, out Vector2 x2 ) )
                                {
                                    CutCircleA( x2, x1 );
                                }
                                if ( CirclePoints( A0, D0, out Vector2 x3, out Vector2 x4 ) )
                                {
                                    CutCircleA( x3, x4 );
                                }
                            }
                        }
                        else if ( d == 0 ) // tangential intersection ( 1 point )
                        {
                            if ( Vector2.Det( E, CD ) >= 0f )
                            {
                                // Touching point at t = -b / a. A point before C0 or past D0 hands
                                // the cut to that cap; a point on the side itself clears the whole
                                // A arc.
                                float t = -b / a;
                                if ( t < 0 )
                                {
                                    if ( CirclePoints( A0, C0, out Vector2 x1, out Vector2 x2 ) )
                                    {
                                        CutCircleA( x1, x2 );
                                    }
                                }
                                else if ( t > 1 )
                                {
                                    if ( CirclePoints( A0, D0, out Vector2 x3, out Vector2 x4 ) )
                                    {
                                        CutCircleA( x3, x4 );
                                    }
                                }
                                else
                                {
                                    hasSolutionA = false;
                                }
                            }
                        }
                        else
                        {
                            d = Math.Sqrt( d );

                            // The roots come out as t0 <= t1 because a = |CD|² is positive and the
                            // square root is not negative.
                            float t0 = ( -b - d ) / a;
                            float t1 = ( -b + d ) / a;

                            if ( t0 >= 0 && t0 <= 1 )
                            {
                                Vector2 x1 = C2 + CD * t0;

                                if ( t1 >= 0 && t1 <= 1 )
                                {
                                    Vector2 x2 = C2 + CD * t1;
                                    CutCircleA( x2, x1 );
                                }
                                else
                                {
                                    // t1 lies past D0 here, so the crossing with the D0 cap closes
                                    // the blocked arc.
                                    if ( CirclePoints( A0, D0, out Vector2 x2, out Vector2 x3 ) )
                                    {
                                        CutCircleA( x3, x1 );
                                    }
                                }
                            }
                            else if ( t1 >= 0 && t1 <= 1 )
                            {
                                Vector2 x1 = C2 + CD * t1;
                                if ( CirclePoints( A0, C0, out Vector2 x2, out Vector2 x3 ) )
                                {
                                    CutCircleA( x1, x2 );
                                }
                            }
                            else
                            {
                                // Neither root lies on the side, so the C0 and D0 caps are each
                                // checked on their own.
                                if ( CirclePoints( A0, C0, out Vector2 x1, out Vector2 x2 ) )
                                {
                                    CutCircleA( x2, x1 );
                                }
                                if ( CirclePoints( A0, D0, out Vector2 x3, out Vector2 x4 ) )
                                {
                                    CutCircleA( x4, x3 );
                                }
                            }
                        }
                    }
                    else if ( d == 0f )
                    {
                        // Touching case for the C1 side, with the sign test reversed from the C2
                        // side.
                        if ( Vector2.Det( AC, CD ) <= 0f )
                        {
                            float t = -b / a;
                            if ( t < 0 )
                            {
                                if ( CirclePoints( A0, C0, out Vector2 x1, out Vector2 x2 ) )
                                {
                                    CutCircleA( x2, x1 );
                                }
                            }
                            else if ( t > 0 )
                            {
                                if ( CirclePoints( A0, D0, out Vector2 x3, out Vector2 x4 ) )
                                {
                                    CutCircleA( x3, x4 );
                                }
                            }
                            else
                            {
                                hasSolutionA = false;
                            }
                        }
                    }
                    else
                    {
                        d = Math.Sqrt( d );

                        float t0 = ( -b - d ) / a;
                        float t1 = ( -b + d ) / a;

                        if ( t0 >= 0 && t0 <= 1 )
                        {
                            Vector2 x1 = C1 + CD * t0;

                            if ( t1 >= 0 && t1 <= 1 )
                            {
                                Vector2 x2 = C1 + CD * t1;
                                CutCircleA( x1, x2 );
                            }
                            else
                            {
                                if ( CirclePoints( A0, D0, out Vector2 x2, out Vector2 x3 ) )
                                {
                                    // Only t0 lies on the side; the crossing with the D0 cap
                                    // stands in for the one past D0.
                                    CutCircleA( x1, x2 );
                                }
                            }
                        }
                        else if ( t1 >= 0 && t1 <= 1 )
                        {
                            Vector2 x1 = C1 + CD * t1;
                            if ( CirclePoints( A0, C0, out Vector2 x2, out Vector2 x3 ) )
                            {
                                CutCircleA( x3, x1 );
                            }
                        }
                        else
                        {
                            if ( CirclePoints( A0, C0, out Vector2 x1, out Vector2 x2 ) )
                            {
                                CutCircleA( x2, x1 );
                            }
                            if ( CirclePoints( A0, D0, out Vector2 x3, out Vector2 x4 ) )
                            {
                                CutCircleA( x4, x3 );
                            }
                        }
                    }
                }
            }

            if ( hasSolutionA != hadSolutionA && A0 == new Vector2( 226f, 85.5f ) ) UnityEngine.Debug.Log( C0 + ", " + D0 );
            if ( hasSolutionB != hadSolutionB && B0 == new Vector2( 226f, 85.5f ) ) UnityEngine.Debug.Log( C0 + ", " + D0 );

            return ( hasSolutionAB || hasSolutionA || hasSolutionB );
        }

        /// <summary>
        /// Treats the infinite line through C and D as a wall, cutting whichever side the cross
        /// products mark as blocked from the edge and from both arcs. Unlike AddStadiumConstraint,
        /// it does not return early when nothing is left; it reads the flags only through
        /// HasSolution at the end.
        /// </summary>
        public bool AddLineConstraint( Vector2 C, Vector2 D )
        {
            Vector2 CD = D - C;

            // AB seg

            float det = Vector2.Det( AB, CD );
            // det1 and det2 are signed areas that tell which side of the line A1 and B1 lie on.
            // Since B1 - A1 = AB, det2 - det1 equals det.
            float det1 = Vector2.Det( A1 - C, CD );
            float det2 = Vector2.Det( B1 - C, CD );

            // AB is parallel to the segment
            if ( Math.Abs( det ) < EPSILON )
            {
                // A parallel edge lies wholly on one side of the line, so where A1 lies decides
                // whether the edge is fully blocked or left as it is.
                if ( Vector2.Det( A1 - C, CD ) >= 0f )
                {
                    hasSolutionAB = false;
                }
            }
            else
            {
                // Det( A1 + t·AB - C, CD ) = det1 + t·det is zero at this t. For example, A1 = (
                // 0,1 ), AB = ( 10,0 ) and a vertical wall at x = 4 give t0 = 20 / 50 = 0.4 under
                // either sign convention.
                float t0 = -det1 / det;

                if ( det1 <= 0 )
                {
                    // Both ends are on the non-positive side, so the edge is clear of this wall.
                    if ( det2 <= 0 ) // Do not cut
                    {

                    }
                    else
                    {
                        // A1 is clear and B1 is blocked, so the cut runs from the crossing up to
                        // B1.
                        hasSolutionAB = CutAB( t0, 1f );
                    }
                }
                else
                {
                    if ( det2 <= 0 )
                    {
                        // A1 is blocked and B1 is clear, so the cut runs from A1 up to the
                        // crossing.
                        hasSolutionAB = CutAB( 0f, t0 );
                    }
                    else // Totally cut
                    {
                        hasSolutionAB = false;
                    }
                }
            }

            // B0 circle

            Vector2 w = C - B0;
            // Quadratic for where C + t·CD meets the circle of radius r around B0. The line has no
            // ends, so t is not limited to [0,1].
            float _xx = Vector2.Dot( CD, CD );
            float _xy = Vector2.Dot( CD, w );
            float _yy = Vector2.Dot( w, w ) - sqrRadius;
            float discriminant = _xy * _xy - _xx * _yy;

            // The line misses or only touches the circle. The arc is then left open or blocked as
            // a whole, depending on which side of the line B0 lies.
            if ( discriminant <= 0 )
            {
                if ( Vector2.Det( w, CD ) <= 0f )
                {
                    hasSolutionB = false;
                }
            }
            else
            {
                discriminant = Math.Sqrt( discriminant );

                // E sits at the smaller root and F at the larger. B passes them as F, E, while A
                // below passes E, F.
                Vector2 E = C + CD * ( -_xy - discriminant ) / _xx;
                Vector2 F = C + CD * ( -_xy + discriminant ) / _xx;

                CutCircleB( F, E );
            }

            // A0 circle

            w = C - A0;
            // _xx still holds |CD|² from the B0 circle, so only the terms that depend on the
            // centre are recomputed.
            _xy = Vector2.Dot( CD, w );
            _yy = Vector2.Dot( w, w ) - sqrRadius;
            discriminant = _xy * _xy - _xx * _yy;

            if ( discriminant <= 0 )
            {
                if ( Vector2.Det( w, CD ) <= 0f )
                {
                    hasSolutionA = false;
                }
            }
            else
            {
                discriminant = Math.Sqrt( discriminant );

                Vector2 E = C + CD * ( -_xy - discriminant ) / _xx;
                Vector2 F = C + CD * ( -_xy + discriminant ) / _xx;

                CutCircleA( E, F );
            }

            return HasSolution;
        }


        /// <summary>
        /// Finds where circles of the agent radius around center and around C cross; they only do
        /// when the points are less than a diameter apart.
        /// </summary>
        private bool CirclePoints( Vector2 center, Vector2 C, out Vector2 x1, out Vector2 x2 )
        {
            Vector2 CC0 = C - center;
            float magnCH2 = CC0.SquareMagnitude;

            // A distance equal to the diameter is excluded, since the circles would only touch and
            // the half-chord would be zero.
            if ( magnCH2 < sqrDiameter )
            {
                float magnCH = Math.Sqrt( magnCH2 );
                Vector2 H = center + CC0 / 2f;
                Vector2 normalCH = CC0.Perpendicular / magnCH;
                // Half-chord length from the midpoint H: sqrt( r² - |CC0|² / 4 ); e.g. r = 1,
                // distance 1 gives about 0.866.
                float halfChord = Math.Sqrt( sqrRadius - magnCH2 / 4f );
                // x1 lies on the -Perpendicular side of H and x2 on the +Perpendicular side.
                // Callers choose which arc is blocked through the order in which they pass these
                // points on.
                x1 = H - normalCH * halfChord;
                x2 = H + normalCH * halfChord;
                return true;
            }
            // NaN outputs mean there is no crossing; every caller only cuts when this returns
            // true.
            x1 = Vector2.NaN;
            x2 = Vector2.NaN;
            return false;
        }

        private void CutCircleB( Vector2 x1, Vector2 x2 )
        {
            // Converts the arc ends into sines on the B circle measured from unitNormal; the side
            // codes 0 to 3 mark the quarter each point falls in.
            Vector2 X10 = x1 - B0;
            float det = Vector2.Det( X10, unitNormal ) / radius;
            float proj = Vector2.Dot( X10, unitNormal );
            Vector2 X20 = x2 - B0;
            float det2 = Vector2.Det( X20, unitNormal ) / radius;
            float proj2 = Vector2.Dot( X20, unitNormal );

            // Code 0 is the quarter where proj and det are both positive, the only one the B arc
            // parameter covers. Codes 1, 2 and 3 follow round the circle: det positive with proj
            // not positive, both not positive, then proj positive with det not positive.
            int x1side;
            if ( proj > 0 )
            {
                x1side = ( det > 0 ? 0 : 3 );
            }
            else
            {
                x1side = ( det > 0 ? 1 : 2 );
            }
            int x2side;
            if ( proj2 > 0 )
            {
                x2side = ( det2 > 0 ? 0 : 3 );
            }
            else
            {
                x2side = ( det2 > 0 ? 1 : 2 );
            }

            // Keep cases where block by circle
            if ( x1side == 0 )
            {
                if ( x2side == 0 )
                {
                    // When the blocked arc does not wrap, it is one interval; otherwise it is
                    // split into two that meet across the range ends.
                    if ( proj > proj2 )
                    {
                        rangeB.Add( Math.Clamp01( det ), Math.Clamp01( det2 ) );
                        hasSolutionB = ( rangeB.Count > 2 );
                    }
                    else
                    {
                        rangeB.Add( Math.Clamp01( det ), 1f );
                        rangeB.Add( 0f, Math.Clamp01( det2 ) );
                        hasSolutionB = ( rangeB.Count > 2 );
                    }
                }
                else
                {
                    // Only x1 lies in quarter 0, so the blocked arc runs from x1 up to sine 1.
                    rangeB.Add( Math.Clamp01( det ), 1f );
                    hasSolutionB = ( rangeB.Count > 2 );
                }
            }
            else if ( x2side == 0 )
            {
                // Only x2 lies in quarter 0, so the arc is blocked from sine 0 up to x2.
                rangeB.Add( 0f, Math.Clamp01( det2 ) );
                hasSolutionB = ( rangeB.Count > 2 );
            }
            else if ( x2side < x1side || x1side == x2side && Vector2.Det( X20, X10 ) < 0f )
            {
                // Neither end is in quarter 0. The quarter counts as covered when the arc starts
                // in a later quarter than it ends, or starts and ends in the same quarter but goes
                // the long way round, as the cross product of X20 and X10 shows; otherwise nothing
                // is cut.
                hasSolutionB = false;
            }
        }

        private void CutCircleA( Vector2 x1, Vector2 x2 )
        {
            Vector2 X10 = x1 - A0;
            // Negated compared with CutCircleB, because the A arc runs the other way from
            // unitNormal.
            float det = -Vector2.Det( X10, unitNormal ) / radius;
            float proj = Vector2.Dot( X10, unitNormal );
            Vector2 X20 = x2 - A0;
            float det2 = -Vector2.Det( X20, unitNormal ) / radius;
            float proj2 = Vector2.Dot( X20, unitNormal );

            // Same quarter codes as in CutCircleB, applied to the negated sine.
            int x1side = proj > 0 ? ( det > 0 ? 0 : 3 ) : ( det > 0 ? 1 : 2 );
            int x2side = proj2 > 0 ? ( det2 > 0 ? 0 : 3 ) : ( det2 > 0 ? 1 : 2 );

            // Keep cases where block by circle
            if ( x1side == 0 )
            {
                if ( x2side == 0 )
                {
                    if ( proj > proj2 )
                    {
                        rangeA.Add( Math.Clamp01( det ), Math.Clamp01( det2 ) );
                        hasSolutionA = ( rangeA.Count > 2 );
                    }
                    else
                    {
                        rangeA.Add( Math.Clamp01( det ), 1f );
                        rangeA.Add( 0f, Math.Clamp01( det2 ) );
                        hasSolutionA = ( rangeA.Count > 2 );
                    }
                }
                else
                {
                    rangeA.Add( Math.Clamp01( det ), 1f );
                    hasSolutionA = ( rangeA.Count > 2 );
                }
            }
            else if ( x2side == 0 )
            {
                rangeA.Add( 0f, Math.Clamp01( det2 ) );
                hasSolutionA = ( rangeA.Count > 2 );
            }
            else if ( x2side < x1side || x1side == x2side && Vector2.Det( X20, X10 ) > 0f )
            {
                // Mirror of the B test, with the cross product condition flipped to match the
                // negated sine.
                hasSolutionA = false;
            }
        }

        /// <summary>
        /// Returns true while any part of the edge is left uncut.
        /// </summary>
        private bool CutAB( float left, float right )
        {
            rangeAB.Add( left, right );
            return ( rangeAB.Count > 2 );
        }

        /// <summary>
        /// tEdge is the edge parameter to start from; Result passes tAB. Each piece yields one
        /// candidate point, or NaN when that piece is blocked or its nearest free end lies outside
        /// [0,1].
        /// </summary>
        private Vector2 CalculateResult( float tEdge )
        {
            if ( !HasSolution ) { return Vector2.NaN; }

            Vector2 optA = Vector2.NaN;
            if ( hasSolutionA )
            {
                if ( rangeA.QueryItemBoundaries( tA, out float a, out float b ) )
                {
                    // Moves the parameter to the nearer end of the blocked interval it falls in;
                    // ends outside [0,1] leave that candidate NaN.
                    float x = ( tA - a ) < ( b - tA ) ? a : b;
                    if ( x >= 0f && x <= 1f )
                    {
                        // Turns the unit normal by the angle whose sine is x, then scales it to
                        // the circle.
                        optA = A0 + unitNormal.Rotate( Math.Sqrt( 1f - x * x ), x ) * radius;
                    }
                }
                else
                {
                    // tA is not blocked, so the arc point follows directly. For example, tA = 0
                    // turns unitNormal by angle zero and gives A1.
                    optA = A0 + unitNormal.Rotate( Math.Sqrt( 1f - tA * tA ), tA ) * radius;
                }
            }

            Vector2 optB = Vector2.NaN;
            if ( hasSolutionB )
            {
                if ( rangeB.QueryItemBoundaries( tB, out float a, out float b ) )
                {
                    float x = ( tB - a ) < ( b - tB ) ? a : b;
                    if ( x >= 0f && x <= 1f )
                    {
                        // The sine is negated for B because its arc turns the other way from
                        // unitNormal.
                        optB = B0 + unitNormal.Rotate( Math.Sqrt( 1f - x * x ), -x ) * radius;
                    }
                }
                else
                {
                    optB = B0 + unitNormal.Rotate( Math.Sqrt( 1f - tB * tB ), -tB ) * radius;
                }
            }

            Vector2 optAB = Vector2.NaN;
            if ( hasSolutionAB )
            {
                if ( rangeAB.QueryItemBoundaries( tEdge, out float a, out float b ) )
                {
                    float x = ( tEdge - a ) < ( b - tEdge ) ? a : b;
                    if ( x >= 0f && x <= 1f )
                    {
                        // Edge candidate: x = 0 gives A1 and x = 1 gives B1.
                        optAB = A1 + x * AB;
                    }
                }
                else
                {
                    optAB = A1 + tEdge * AB;
                }
            }

            // A blocked or unusable candidate counts as infinitely far, so it loses every
            // comparison.
            float distA = ( optA.IsNaN ? float.PositiveInfinity : Vector2.SquareDistance( optA, P ) );
            float distB = ( optB.IsNaN ? float.PositiveInfinity : Vector2.SquareDistance( optB, P ) );
            float distAB = ( optAB.IsNaN ? float.PositiveInfinity : Vector2.SquareDistance( optAB, P ) );

            // Squared distances are enough for comparing; NaN candidates count as infinitely far.
            return ( distA < distB ) ? ( distA < distAB ) ? optA : optAB : ( distB < distAB ) ? optB : optAB;
        }

    }
}
