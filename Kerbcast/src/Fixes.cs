/*
 * Declares the states a craft's fix can be in and how another craft was seen. It also declares the
 * interface a source implements to report the subject craft and the other crafts at a UT.
 */
using System;
using System.Collections.Generic;

namespace Kerbcast
{
    internal enum CraftFixState
    {
        /// <summary>
        /// Zero, so a default CraftFixState reads as Unknown; ModelLookup.Find returns this state
        /// for a craft the snapshot holds no record of in the scope.
        /// </summary>
        Unknown = 0,
        Refused = 1,
        Positioned = 2,
        Listed = 3,
    }

    internal enum OtherSight
    {
        Live = 0,
        Past = 1,
        Unseen = 2,
    }

    /// <summary>Where crafts are, as one source knows them: the subject and every other craft.</summary>
    internal interface IFixSource
    {
        bool KnowsWhatIsDrawn { get; }
        bool ListsUnplacedByCareerRules { get; }
        bool IdentityIsKsp { get; }
        uint SubjectPersistentId { get; }
        string SubjectName { get; }
        CraftFix Subject(double ut);
        CraftFix SubjectAlong(double ut);
        double SubjectKeptFromUt { get; }
        double SubjectPathFromUt { get; }
        double SubjectKeptSpeedBound(double fromUt, double toUt, Func<double, int, double> toFrame);
        bool SubjectMotion(double ut, out BodyMotion motion, out double validFromUt, out double validUntilUt);
        double SubjectRadiusM { get; }
        bool SubjectShape(out DVec3 centreOffset, out double radiusM);
        bool Knows(uint persistentId);
        CraftFix Find(uint persistentId, double ut);
        /// <summary>
        /// Fills a list the caller passes in rather than returning a new one.
        /// </summary>
        void List(double ut, uint exceptPersistentId, bool place, List<CraftFix> into);
    }
}
