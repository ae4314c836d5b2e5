/*
 * Wraps a scope URI and provides several ways to match scopes. Equals uses the RFC 2396 prefix
 * rule. uuidEquals compares scopes as GUIDs, strcmp0Equals compares the exact text, and ldapEquals
 * is declared but throws. GetHashCode hashes only the scheme and authority, so scopes that match
 * by prefix land in the same bucket.
 */
using System;
using System.Xml;
using System.Text.RegularExpressions;

namespace NORRIZO.WSDiscovery
{
    /// <summary>
    /// https://members.oasis-open.org/apps/tc_manage/dcom/download.php?fileitemstoreid=246
    /// </summary>
    public class ServiceScope
    {
        private Uri scope;

        /// <summary>
        /// Matches any "." or ".." path segment: at the start, in the middle or at the end of a
        /// path, or as the whole path.
        /// </summary>
        static readonly Regex DottedPathSegmentRegex = new Regex("(/\\.\\./)|(/\\.\\.$)|(^\\.\\./)|(^\\.\\.$)|(/\\./)|(/\\.$)|(^\\./)|(^\\.$)");

        public ServiceScope(Uri scope)
        {
            this.scope = scope;
        }

        public ServiceScope(string scope)
            : this(new Uri(scope))
        {
            
        }

        public Uri Value { get { return scope; } }

        /// <summary>
        /// Scheme and authority are compared case-insensitively, while the path is compared
        /// case-sensitively, segment by segment.
        /// </summary>
        private static bool MatchScopeByRfc2396(Uri myScope, Uri probeScope)
        {
            if (myScope.Scheme.Equals(probeScope.Scheme, StringComparison.OrdinalIgnoreCase) &&
                myScope.Authority.Equals(probeScope.Authority, StringComparison.OrdinalIgnoreCase) &&
                IsSegmentPrefix(probeScope.AbsolutePath, myScope.AbsolutePath))
                return true;
            else
                return false;
        }

        private static bool IsSegmentPrefix(string probeSegments, string mySegments)
        {
            // The probe path must be a prefix that ends on a segment boundary. Given the probe
            // path "/a/b", "/a/b/c" matches because the next character is '/'. "/a/bc" does not,
            // because the next character is 'c'. Any "." or ".." segment in either path rejects
            // the match.
            if (mySegments.StartsWith(probeSegments, StringComparison.Ordinal) &&
                (probeSegments.Length == mySegments.Length ||
                probeSegments[probeSegments.Length - 1] == '/' ||
                mySegments[probeSegments.Length] == '/') &&
                !DottedPathSegmentRegex.IsMatch(probeSegments) &&
                !DottedPathSegmentRegex.IsMatch(mySegments))
                return true;
            else
                return false;
        }

        private static bool MatchScopeByUuid(Uri myScope, Uri probeScope)
        {
            // Both scopes need the uuid scheme. The path text is parsed into GUIDs, so a
            // difference in letter case does not matter.
            if (myScope.Scheme == "uuid" && probeScope.Scheme == "uuid")
                return new Guid(myScope.AbsolutePath).Equals(new Guid(probeScope.AbsolutePath));

            return false;
        }

        public override bool Equals(object obj)
        {
            ServiceScope otherServiceScope = obj as ServiceScope;
            if (otherServiceScope == null)
                return false;

            // Not symmetric: this scope is treated as the service's scope, and obj's scope must be
            // a segment prefix of it.
            return MatchScopeByRfc2396(this.scope, otherServiceScope.scope);
        }

        public bool uuidEquals(ServiceScope serviceScope)
        {
            return MatchScopeByUuid(this.scope, serviceScope.scope);
        }

        public bool ldapEquals(ServiceScope serviceScope)
        {
            throw new NotImplementedException("ldap comparision of ServiceScopes is not yet implemented.");
        }

        public bool strcmp0Equals(ServiceScope serviceScope)
        {
            // An ordinal, case-sensitive comparison of the full URI text.
            if (this.scope.ToString().Equals(serviceScope.scope.ToString()))
                return true;
            
            return false;
        }

        public override int GetHashCode()
        {
            // Lowercase and uppercase forms of the same scheme and authority hash alike, matching
            // the case-insensitive comparison in Equals.
            return StringComparer.OrdinalIgnoreCase.GetHashCode(scope.Scheme + ":" + scope.Authority);
        }

        public override string ToString()
        {
            return scope.ToString();
        }

        internal void Serialize(XmlWriter writer)
        {
            writer.WriteString(scope.ToString());
        }
    }
}
