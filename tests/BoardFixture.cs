using System;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace tests
{
    // the board stand-in, in this process, for all tests: its ports are fixed
    public class BoardFixture : IDisposable
    {
        private readonly DeltaBoard.Board board = new DeltaBoard.Board();

        public BoardFixture()
        {
            // the test host keeps pool threads busy, and a LAN connect in brBase completes on one within 500 ms
            ThreadPool.SetMinThreads(16, 16);
            board.Start();
        }

        public void Dispose()
        {
            // Stopping both listeners frees ports 24943 and 24942, so the Device tests in another
            // collection can bind them.
            board.Stop();
        }
    }

    [CollectionDefinition("board")]
    public class BoardCollection : ICollectionFixture<BoardFixture>
    {
    }
}
