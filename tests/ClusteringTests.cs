using System;
using System.Collections.Generic;
using System.Linq;
using AllanexMap;
using Xunit;

namespace Allanex.Tests
{
    public class ClusteringTests
    {
        static readonly string[] Cats = { "cats/feeding.txt", "cats/health.txt", "cats/kittens.txt" };
        static readonly string[] Rockets = { "rockets/engines.txt", "rockets/launch.txt", "rockets/orbit.txt" };

        static List<ResultItem> Results()
        {
            return new List<ResultItem>
            {
                new ResultItem { path = Cats[0], File = "Feeding your cat", snippet = "Kittens and cats need fresh food and water every day." },
                new ResultItem { path = Rockets[0], File = "Rocket engines guide", snippet = "The rocket engine burns fuel to reach orbit with your payload." },
                new ResultItem { path = Cats[1], File = "Cat health guide", snippet = "Keep your cat healthy: kittens need vaccines and good food." },
                new ResultItem { path = Rockets[1], File = "Launching a rocket", snippet = "The launch window; the orbit needs enough fuel." },
                new ResultItem { path = Cats[2], File = "Kittens at home", snippet = "The guide says a kitten plays with cats and sleeps after food." },
                new ResultItem { path = Rockets[2], File = "Orbit basics", snippet = "Satellites stay in orbit after the rocket fuel runs out, the guide explains." },
            };
        }

        public ClusteringTests()
        {
            // The program runs from its own folder, where bin\ClusteringDictionaries is shipped.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
        }

        [Fact]
        public void GroupsSplitAlongSubjects()
        {
            List<GroupItem> groups = Clustering.BuildAllanexMap(Results(), "guide");

            Assert.NotEmpty(groups);
            foreach (GroupItem group in groups)
            {
                Assert.Equal(group.docs.Count, group.DocCount);
                Assert.True(group.docs.All(Cats.Contains) || group.docs.All(Rockets.Contains), group.Name);
            }
            Assert.Contains(groups, group => group.docs.All(Cats.Contains));
            Assert.Contains(groups, group => group.docs.All(Rockets.Contains));
        }

        [Fact]
        public void QueryOfStrippedCharactersStillClusters()
        {
            Assert.NotEmpty(Clustering.BuildAllanexMap(Results(), "?*\"~", false, true));
        }
    }
}
