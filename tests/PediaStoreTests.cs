using System.IO;
using Allanex.Client;
using ProtoBuf;
using Xunit;

public class PediaStoreTests
{
    /// <summary>
    /// A pedia and the queue of its changes are written to disk at exit and read back at the next
    /// start with their results, as the main window does.
    /// </summary>
    [Fact]
    public void PediaAndItsQueuedChangesAreReadBackWithTheirResults()
    {
        LibTools.ResultItem result = new LibTools.ResultItem { path = @"C:\docs\cats.txt", File = "cats.txt", LibraryName = "Home", addedBy = "anna@example.org" };
        AllanexPedia pedia = new AllanexPedia { Name = "Cats", Owner = "anna@example.org", IsShared = true };
        pedia.NogglepediaList.Add(result);
        AllanexPediaNetworkQueueArray queue = new AllanexPediaNetworkQueueArray
        {
            Qlist = new[] { new AllanexPediaNetworkQueueItem { QueueAction = actionType.INSERTITEM, PediaName = "Cats", PediaOwner = "anna@example.org", SearchResult = result } }
        };

        MemoryStream pediaFile = new MemoryStream(), queueFile = new MemoryStream();
        Serializer.Serialize(pediaFile, pedia);
        Serializer.Serialize(queueFile, queue);
        pediaFile.Position = queueFile.Position = 0;
        AllanexPedia readPedia = Serializer.Deserialize<AllanexPedia>(pediaFile);
        AllanexPediaNetworkQueueItem readItem = Assert.Single(Serializer.Deserialize<AllanexPediaNetworkQueueArray>(queueFile).Qlist);

        Assert.Equal("Cats", readPedia.Name);
        Assert.True(readPedia.IsShared);
        Assert.Equal(@"C:\docs\cats.txt", Assert.Single(readPedia.NogglepediaList).path);
        Assert.Equal(actionType.INSERTITEM, readItem.QueueAction);
        Assert.Equal("anna@example.org", readItem.SearchResult.addedBy);
    }
}
