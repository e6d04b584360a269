// Stand-in for the game's AssetLocation (Vintagestory.API.Common): "domain:path" with value equality.
using System;

namespace Vintagestory.API.Common
{
    /// <summary>
    /// Unlike the game's AssetLocation, this stub declares no == operator, so a == b compares
    /// references; only Equals compares domain and path.
    /// </summary>
    public class AssetLocation : IEquatable<AssetLocation>
    {
        public const string GameDomain = "game";
        string domain, path;

        public AssetLocation(string domainAndPath)
        {
            int i = domainAndPath.IndexOf(':');
            if (i < 0) { Path = domainAndPath; }
            else { Domain = domainAndPath.Substring(0, i); Path = domainAndPath.Substring(i + 1); }
        }
        public AssetLocation(string domain, string path) { Domain = domain; Path = path; }

        public string Domain { get => domain ?? GameDomain; set => domain = value?.ToLowerInvariant(); }
        public string Path { get => path; set => path = value?.ToLowerInvariant(); }

        public AssetLocation Clone() => new AssetLocation(Domain, Path);
        public string ToShortString() => Domain == GameDomain ? Path : ToString();
        public AssetLocation WithPathPrefixOnce(string prefix)
        {
            if (!Path.StartsWith(prefix)) Path = prefix + Path;
            return this;
        }
        public AssetLocation WithPathAppendixOnce(string appendix)
        {
            if (!Path.EndsWith(appendix)) Path += appendix;
            return this;
        }
        public bool Equals(AssetLocation other) => other is not null && Domain == other.Domain && Path == other.Path;
        public override bool Equals(object obj) => obj is AssetLocation a && Equals(a);
        public override int GetHashCode() => HashCode.Combine(Domain, Path);
        public override string ToString() => Domain + ":" + Path;
    }
}
