using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Pushphone
{
	/// <summary>
	/// Accepts TCP clients; each accepted client is served by its own request object until the
	/// connection closes.
	/// </summary>
	abstract class HttpListener
	{
		TcpListener _tcpListener;
		int _backlog;
		CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

		protected HttpListener(IPAddress address, int port, int backlog)
		{
			_tcpListener = new TcpListener(address, port);
			_backlog = backlog;
		}

		public EndPoint LocalEndpoint
		{
			get { return _tcpListener.LocalEndpoint; }
		}

		public void Start()
		{
			_tcpListener.Start(_backlog);
			var cancellationToken = _cancellationTokenSource.Token;
			Task.Run(() => AcceptAsync(cancellationToken));
		}

		/// <summary>
		/// Stops accepting and cancels the reads of the open connections.
		/// </summary>
		public void Stop()
		{
			_cancellationTokenSource.Cancel();
			_tcpListener.Stop();
			DoStop();
		}

		protected virtual void DoStop()
		{
		}

		protected virtual bool ShouldAcceptTcpClient(TcpClient tcpClient)
		{
			return true;
		}

		protected abstract HttpRequest CreateRequest();

		async Task AcceptAsync(CancellationToken cancellationToken)
		{
			while (true)
			{
				TcpClient tcpClient;
				try
				{
					tcpClient = await _tcpListener.AcceptTcpClientAsync(cancellationToken);
				}
				catch (SocketException) when (!cancellationToken.IsCancellationRequested)
				{
					continue;
				}
				catch (Exception)
				{
					return;
				}
				Task.Run(() => ServeAsync(tcpClient, cancellationToken));
			}
		}

		async Task ServeAsync(TcpClient tcpClient, CancellationToken cancellationToken)
		{
			HttpRequest request = null;
			try
			{
				if (ShouldAcceptTcpClient(tcpClient))
				{
					tcpClient.NoDelay = true;
					request = CreateRequest();
					await request.ServeAsync(this, tcpClient, cancellationToken);
				}
			}
			catch (Exception)
			{
			}
			finally
			{
				tcpClient.Close();
			}
			if (request != null)
				request.AfterClose();
		}
	}

	class HttpListener<TRequest> : HttpListener where TRequest : HttpRequest, new()
	{
		public HttpListener(IPAddress address, int port, int backlog)
			: base(address, port, backlog)
		{
		}

		protected override HttpRequest CreateRequest()
		{
			return new TRequest();
		}
	}
}
