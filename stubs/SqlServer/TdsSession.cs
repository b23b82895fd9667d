// Stand-in for SQL Server (a TDS front over SQLite) used by this project's program and tests.
// This file: one client connection, speaking the part of TDS 7.4 (MS-TDS) that System.Data.SqlClient uses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

/// <summary>
/// Serves one client connection, reading each request message from its packets, answering it with a
/// response built by a TdsWriter, and sending that back as packets; the SqlEngine opened at login
/// runs all later SQL.
/// </summary>
public sealed class TdsSession
{
    private const byte SqlBatch = 0x01, Rpc = 0x03, Attention = 0x06, Login7 = 0x10, TransactionManager = 0x0E, PreLogin = 0x12;
    private const byte EndOfMessage = 0x01, ResetConnection = 0x08;

    private static long _lastTransaction;
    private static int _lastSpid = 50;

    private readonly TcpClient _client;
    private readonly Catalogs _catalogs;
    private readonly int _spid = Interlocked.Increment(ref _lastSpid);
    private NetworkStream _stream;
    private SqlEngine _engine;
    private int _packetSize = 4096;
    private int _nextPacketSize;
    private byte[] _transaction;

    public TdsSession(TcpClient client, Catalogs catalogs)
    {
        _client = client;
        _catalogs = catalogs;
    }

    public void Run()
    {
        try
        {
            _stream = _client.GetStream();
            byte type, status;
            for (byte[] message = Receive(out type, out status); message != null; message = Receive(out type, out status))
            {
                // SqlClient's pool flags the first request on a reused connection: what it left open is undone.
                if ((status & ResetConnection) != 0 && _engine != null && _engine.InTransaction) _engine.Rollback();
                var response = new TdsWriter();
                Handle(type, message, response);
                Send(response.ToArray());
                if (_nextPacketSize != 0) _packetSize = _nextPacketSize; // from the message after the login response
            }
        }
        catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException)
        {
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("Connection {0} closed after an unexpected error: {1}", _spid, e);
        }
        finally
        {
            if (_engine != null) _engine.Dispose();
            _client.Close();
        }
    }

    private void Handle(byte type, byte[] message, TdsWriter response)
    {
        var statements = new TdsWriter();
        try
        {
            if (type == PreLogin)
            {
                WritePreLogin(response);
            }
            else if (type == Login7)
            {
                Login(message, response);
            }
            else if (type == Attention)
            {
                response.DoneToken(TdsWriter.Done, TdsWriter.DoneAttention, 0, 0);
            }
            else if (_engine == null)
            {
                throw new StandInException("Log in first.");
            }
            else if (type == SqlBatch)
            {
                int start = HeadersLength(message);
                string sql = Encoding.Unicode.GetString(message, start, message.Length - start);
                _engine.ExecuteBatch(sql, SqlEngine.NewVariables(), result => statements.Result(result, TdsWriter.Done));
                response.Bytes(statements.ToArray());
                response.DoneToken(TdsWriter.Done, 0, 0, 0);
            }
            else if (type == Rpc)
            {
                RemoteProcedureCalls(message, response);
            }
            else if (type == TransactionManager)
            {
                TransactionRequest(message, response);
            }
            else
            {
                throw new StandInException("No TDS messages of type " + type + " in the stand-in.");
            }
        }
        catch (Exception e)
        {
            response.Bytes(statements.ToArray());
            response.Error(e);
            response.DoneToken(TdsWriter.Done, TdsWriter.DoneError, 0, 0);
        }
    }

    /// <summary>PRELOGIN: VERSION, ENCRYPTION (not supported), INSTOPT, MARS (off); offsets big-endian.</summary>
    private static void WritePreLogin(TdsWriter response)
    {
        byte[] tokens = { 0x00, 0x01, 0x02, 0x04 };
        // The reply announces no encryption and no MARS whatever the client asks, while SQL Server
        // can offer both.
        byte[][] data = { new byte[] { 13, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0x00 }, new byte[] { 0x00 } };
        int offset = tokens.Length * 5 + 1;
        for (int i = 0; i < tokens.Length; i++)
        {
            response.Bytes(new[] { tokens[i], (byte)(offset >> 8), (byte)offset, (byte)0, (byte)data[i].Length });
            offset += data[i].Length;
        }
        response.Byte(0xFF);
        foreach (byte[] item in data) response.Bytes(item);
    }

    /// <summary>LOGIN7: any login is accepted; its database is the catalog to open.</summary>
    private void Login(byte[] message, TdsWriter response)
    {
        // The user name and password in the login record are never read, so any credentials
        // succeed, unlike SQL Server, which rejects a failed login.
        int requestedPacketSize = BitConverter.ToInt32(message, 8);
        int offset = BitConverter.ToUInt16(message, 68), length = BitConverter.ToUInt16(message, 70);
        string database = length == 0 ? "master" : Encoding.Unicode.GetString(message, offset, length * 2);
        _engine = new SqlEngine(_catalogs.Open(database, out _));
        _nextPacketSize = requestedPacketSize < 512 ? 4096 : Math.Min(requestedPacketSize, 32767);
        response.EnvChange(1, database, "master");
        response.EnvChange(7, TdsType.DefaultCollation, new byte[0]);
        response.EnvChange(4, _nextPacketSize.ToString(), _packetSize.ToString());
        response.LoginAck();
        response.DoneToken(TdsWriter.Done, 0, 0, 0);
    }

    /// <summary>RPC request: calls, each a procedure name (or sp_executesql's id, 10) with its parameters.</summary>
    private void RemoteProcedureCalls(byte[] message, TdsWriter response)
    {
        var reader = new TdsReader(message, HeadersLength(message));
        while (!reader.AtEnd)
        {
            int nameLength = reader.UInt16();
            // Of the procedure ids that SQL Server defines for its system procedures, only 10 maps
            // to a name here; any other id gives an empty name, which Call rejects.
            string name = nameLength == 0xFFFF ? (reader.UInt16() == 10 ? "sp_executesql" : "") : reader.Unicode(nameLength);
            reader.UInt16(); // option flags
            var arguments = new List<Parameter>();
            while (!reader.AtEnd && reader.Peek() < 0x80) arguments.Add(reader.Parameter());
            if (!reader.AtEnd) reader.Byte(); // batch separator
            Call(name, arguments, reader.AtEnd ? 0 : TdsWriter.DoneMore, response);
        }
    }

    /// <summary>Answers with result sets, RETURNVALUE per output parameter, RETURNSTATUS, DONEPROC.</summary>
    private void Call(string name, List<Parameter> arguments, int more, TdsWriter response)
    {
        var output = new TdsWriter();
        try
        {
            Action<StatementResult> emit = result => output.Result(result, TdsWriter.DoneInProc);
            if (name.Length == 0) throw new StandInException("No system procedure but sp_executesql in the stand-in.");
            int status = name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase)
                ? _engine.ExecuteSql(arguments, emit)
                : _engine.ExecuteProcedure(name, arguments, emit);
            for (int i = 0; i < arguments.Count; i++)
                if (arguments[i].Output) output.ReturnValue(i, arguments[i]);
            output.ReturnStatus(status);
            response.Bytes(output.ToArray());
            response.DoneToken(TdsWriter.DoneProc, more, 0, 0);
        }
        catch (Exception e)
        {
            response.Bytes(output.ToArray());
            response.Error(e);
            response.DoneToken(TdsWriter.DoneProc, TdsWriter.DoneError | more, 0, 0);
        }
    }

    /// <summary>Transaction manager request: begin (5), commit (7), rollback (8); ENVCHANGE 8/9/10 with a descriptor.</summary>
    private void TransactionRequest(byte[] message, TdsWriter response)
    {
        var reader = new TdsReader(message, HeadersLength(message));
        int request = reader.UInt16();
        if (request == 5)
        {
            Begin(response);
        }
        else if (request == 7 || request == 8)
        {
            // SQL Server would commit or roll back to the named savepoint; here any non-empty name
            // fails.
            if (!reader.AtEnd && reader.BVarChar().Length > 0) throw new StandInException("No savepoints in the stand-in.");
            bool beginAnother = !reader.AtEnd && (reader.Byte() & 0x01) != 0;
            if (request == 7) _engine.Commit();
            else _engine.Rollback();
            response.EnvChange((byte)(request == 7 ? 9 : 10), new byte[0], _transaction ?? new byte[8]);
            _transaction = null;
            if (beginAnother) Begin(response);
        }
        else
        {
            // Other transaction manager requests that SQL Server accepts, such as saving or
            // promoting a transaction, end here as errors.
            throw new StandInException("No transaction manager requests of type " + request + " in the stand-in.");
        }
        response.DoneToken(TdsWriter.Done, 0, 0, 0);
    }

    private void Begin(TdsWriter response)
    {
        _engine.Begin();
        _transaction = BitConverter.GetBytes(Interlocked.Increment(ref _lastTransaction));
        response.EnvChange(8, _transaction, new byte[0]);
    }

    /// <summary>The length of the ALL_HEADERS that requests start with.</summary>
    private static int HeadersLength(byte[] message)
    {
        int total = message.Length < 4 ? 0 : BitConverter.ToInt32(message, 0);
        return total >= 4 && total <= message.Length ? total : 0;
    }

    /// <summary>Reads the packets of one message; null when the client has gone.</summary>
    private byte[] Receive(out byte type, out byte status)
    {
        var payload = new MemoryStream();
        var header = new byte[8];
        type = status = 0;
        for (bool first = true; ; first = false)
        {
            if (!ReadFully(header))
            {
                if (first) return null;
                throw new IOException("The client closed the connection inside a message.");
            }
            if (first)
            {
                type = header[0];
                status = header[1];
            }
            var data = new byte[((header[2] << 8) | header[3]) - 8];
            if (!ReadFully(data)) throw new IOException("The client closed the connection inside a packet.");
            payload.Write(data, 0, data.Length);
            if ((header[1] & EndOfMessage) != 0) return payload.ToArray();
        }
    }

    private bool ReadFully(byte[] buffer)
    {
        for (int done = 0, read; done < buffer.Length; done += read)
            if ((read = _stream.Read(buffer, done, buffer.Length - done)) == 0) return false;
        return true;
    }

    /// <summary>Sends a response as packets of type 4 (tabular result) of the negotiated size.</summary>
    private void Send(byte[] data)
    {
        int offset = 0;
        byte packetId = 1;
        do
        {
            int count = Math.Min(_packetSize - 8, data.Length - offset);
            var packet = new byte[count + 8];
            packet[0] = 0x04;
            packet[1] = offset + count >= data.Length ? EndOfMessage : (byte)0;
            packet[2] = (byte)((count + 8) >> 8);
            packet[3] = (byte)(count + 8);
            packet[4] = (byte)(_spid >> 8);
            packet[5] = (byte)_spid;
            packet[6] = packetId++;
            Buffer.BlockCopy(data, offset, packet, 8, count);
            _stream.Write(packet, 0, packet.Length);
            offset += count;
        }
        while (offset < data.Length);
    }
}
