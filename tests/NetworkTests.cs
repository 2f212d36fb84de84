using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Threading;
using Play;
using Xunit;

public class NetworkTests
{
	// what one player's client receives, each message copied out of the client's buffer
	class Inbox
	{
		/// <summary>
		/// the reader thread adds and the test thread takes with a timeout, so a message that never
		/// comes fails the test instead of hanging it
		/// </summary>
		BlockingCollection<byte[]> _messages = new BlockingCollection<byte[]>();
		public int Hold;        // ms the client's reader thread stays at each message
		public Thread Reader;   // the reader thread that took the last message
		public void Process(byte[] buffer, int idx)
		{
			int end = idx;
			while (buffer[end] != 0) end++;
			// the copy keeps the zero terminator, so it can be read like the client's buffer; a
			// zero at idx + 4 gives 5 bytes
			byte[] copy = new byte[end - idx + 1];
			System.Array.Copy(buffer, idx, copy, 0, copy.Length);
			// kept so a test can Join the thread that delivered the message
			Reader = Thread.CurrentThread;
			_messages.Add(copy);
			// the message is already queued, so the test sees it while the reader is still held
			// inside this callback
			Thread.Sleep(Hold);
		}
		public byte[] Next(PlayMessage expected)
		{
			byte[] message;
			Assert.True(_messages.TryTake(out message, 5000), "no " + expected);
			Assert.Equal(expected, (PlayMessage)message[0]);
			return message;
		}
		// true once the relayed data arrives, passing over the messages before it
		public bool Receives(string data)
		{
			byte[] message;
			// messages before the wanted data are dropped; this is false only after 5 s pass with
			// nothing new
			while (_messages.TryTake(out message, 5000))
				if ((PlayMessage)message[0] == PlayMessage.DATA && Util.Message(message, 1) == data)
					return true;
			return false;
		}
	}

	static PlayClient Join(PlayServer server, Inbox inbox, string player, int port = 19253)
	{
		PlayClient client = new PlayClient("VELRINIX", inbox.Process, 65536);
		// the server may not be listening yet: 51 tries 100 ms apart, and the last failure is
		// rethrown
		for (int tries = 0; ; tries++) {
			try { client.Connect("localhost", port); break; }
			catch (System.Net.Sockets.SocketException) { if (tries == 50) throw; Thread.Sleep(100); }
		}
		client.SetPlayerName(player);
		return client;
	}

	[Fact]
	public void ServerListsSessionsAndRelaysBetweenPlayers()
	{
		// each test has its own port, so the servers of different tests do not share one
		PlayServer server = new PlayServer(19253, null, 4096);
		Inbox ann_inbox = new Inbox(), bob_inbox = new Inbox();
		PlayClient ann = Join(server, ann_inbox, "Ann");
		try {
			// idx 1 starts past the message type; EnumSessions moves it on
			int idx = 1;
			Assert.Empty(ann.EnumSessions(ann_inbox.Next(PlayMessage.SESSIONS), ref idx));
			Assert.True(ann.HostSession("Strait"));
			Assert.True(ann.IsHost);
			Thread.Sleep(200);   // Ann's reader thread on the server makes her session

			PlayClient bob = Join(server, bob_inbox, "Bob");
			idx = 1;
			var sessions = bob.EnumSessions(bob_inbox.Next(PlayMessage.SESSIONS), ref idx);
			Assert.Single(sessions);
			Assert.Equal("Strait", sessions[0].Name);
			Assert.True(bob.JoinSession(sessions[0].Id));
			Assert.False(bob.IsHost);

			int new_id = -1;
			idx = 1;
			// only the host gets NEWPLAYER, and new_id receives the new player's id
			Assert.Equal("Bob", ann.OtherPlayer(ann_inbox.Next(PlayMessage.NEWPLAYER), ref idx, ref new_id));
			Assert.Equal(bob.PlayerId, new_id);

			// target -1 makes the data reach Ann, the session's other player
			Assert.True(bob.SendData(-1, "ORDER 1 2"));
			Assert.Equal("ORDER 1 2", Util.Message(ann_inbox.Next(PlayMessage.DATA), 1));
			Assert.True(ann.SendData(new_id, "TIME 3"));
			Assert.Equal("TIME 3", Util.Message(bob_inbox.Next(PlayMessage.DATA), 1));

			// closing Bob's client gives the host LOSTPLAYER with his name
			bob.Close();
			idx = 1;
			Assert.Equal("Bob", ann.OtherPlayer(ann_inbox.Next(PlayMessage.LOSTPLAYER), ref idx, ref new_id));
		}
		finally {
			ann.Close();
			server.Close();
		}
	}

	// each connection has its own reader thread: players joining and leaving while another's turn is relayed
	// must not take the server down
	[Fact]
	public void RelayCarriesOnWhilePlayersJoinAndLeave()
	{
		PlayServer server = new PlayServer(19254, null, 65536);
		Inbox ann_inbox = new Inbox(), bob_inbox = new Inbox();
		PlayClient ann = Join(server, ann_inbox, "Ann", 19254);
		PlayClient bob = null;
		try {
			int idx = 1;
			ann.EnumSessions(ann_inbox.Next(PlayMessage.SESSIONS), ref idx);
			Assert.True(ann.HostSession("Strait"));
			Thread.Sleep(200);
			bob = Join(server, bob_inbox, "Bob", 19254);
			idx = 1;
			int session = bob.EnumSessions(bob_inbox.Next(PlayMessage.SESSIONS), ref idx)[0].Id;
			Assert.True(bob.JoinSession(session));

			// 5000 sends, pausing 1 ms every 20, so the relay overlaps all 50 of Carl's joins and
			// leaves
			Thread turn = new Thread(() => { for (int n = 0; n < 5000; n++) { bob.SendData(-1, "TURN " + n); if (n % 20 == 0) Thread.Sleep(1); } });
			turn.Start();
			for (int n = 0; n < 50; n++) {
				Inbox carl_inbox = new Inbox();
				PlayClient carl = Join(server, carl_inbox, "Carl", 19254);
				idx = 1;
				carl.EnumSessions(carl_inbox.Next(PlayMessage.SESSIONS), ref idx);
				Assert.True(carl.JoinSession(session));
				Thread.Sleep(2);
				carl.Close();
			}
			turn.Join();
			// sent after the turn thread has ended, so its arrival shows the relay outlived the
			// joins and leaves; the TURN messages before it are passed over
			Assert.True(bob.SendData(-1, "LAST"));
			Assert.True(ann_inbox.Receives("LAST"));
		}
		finally {
			if (bob != null) bob.Close();
			ann.Close();
			server.Close();
		}
	}

	// the places of players who left go to new connections: over its life the server takes more than it has at once
	[Fact]
	public void ServerTakesMoreConnectionsOverItsLifeThanItsPlaces()
	{
		PlayServer server = new PlayServer(19255, null, 4096);
		try {
			// 300 connections, each hosting and then closing, one at a time
			for (int n = 0; n < 300; n++) {
				Inbox carl_inbox = new Inbox();
				PlayClient carl = Join(server, carl_inbox, "Carl", 19255);
				int idx = 1;
				carl.EnumSessions(carl_inbox.Next(PlayMessage.SESSIONS), ref idx);
				Assert.True(carl.HostSession("Strait"));
				carl.Close();
			}
		}
		finally {
			server.Close();
		}
	}

	// a client that leaves before it hosts or joins a session: the server closes its end of the connection too
	[Fact]
	public void ServerClosesAClientLeavingBeforeASession()
	{
		PlayServer server = new PlayServer(19256, null, 4096);
		PlayClient ann = Join(server, new Inbox(), "Ann", 19256);
		TcpClient carl = new TcpClient("localhost", 19256);
		try {
			NetworkStream stream = carl.GetStream();
			// ending the send side lets the server read end of stream before any session
			carl.Client.Shutdown(SocketShutdown.Send);
			stream.ReadTimeout = 5000;
			// Read returns 0 only once the server has closed its end, and the 5 s timeout makes a
			// missing close throw instead of hang
			Assert.Equal(0, stream.Read(new byte[1], 0, 1));
		}
		finally {
			carl.Close();
			ann.Close();
			server.Close();
		}
	}

	// the server goes away under a player: the player's sends fail, they do not throw
	[Fact]
	public void SendingToAServerThatHasGoneFails()
	{
		PlayServer server = new PlayServer(19258, null, 4096);
		Inbox ann_inbox = new Inbox();
		PlayClient ann = Join(server, ann_inbox, "Ann", 19258);
		try {
			ann_inbox.Next(PlayMessage.SESSIONS);
			server.Close();
			bool sent = true;
			// a send can still succeed until the closed connection is noticed, so up to 50 sends
			// are made 20 ms apart
			for (int n = 0; n < 50 && sent; n++) {
				sent = ann.SendData(-1, "ORDER 1 2");
				Thread.Sleep(20);
			}
			Assert.False(sent);
		}
		finally {
			ann.Close();
		}
	}

	// the client connects again while its reader is still at a message of the first connection: that reader ends,
	// it does not go on to read the new connection beside the new reader
	[Fact]
	public void ConnectAgainEndsTheFirstConnectionsReader()
	{
		PlayServer server = new PlayServer(19257, null, 4096);
		// each message holds the reader for 300 ms, so it is still inside Process when Connect
		// runs again
		Inbox ann_inbox = new Inbox { Hold = 300 };
		PlayClient ann = Join(server, ann_inbox, "Ann", 19257);
		try {
			ann_inbox.Next(PlayMessage.SESSIONS);
			Thread first = ann_inbox.Reader;
			ann.Connect("localhost", 19257);
			// the first reader must end within 1 s, past its 300 ms hold
			Assert.True(first.Join(1000));
		}
		finally {
			ann.Close();
			server.Close();
		}
	}
}
