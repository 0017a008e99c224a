using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// The main window: accepts newsreaders on this machine and shows what their sessions do.
/// </summary>
internal sealed class ServerForm : Form {
	/// <summary>
	/// The bytes sent to newsreaders by every connection.
	/// </summary>
	public readonly TotalStats TotalStats = new TotalStats();

	private readonly Throttle throttle = new Throttle(0L);
	private int connections;
	private TcpListener listener;

	private ListBox logList;
	private Label statusLabel;
	private NumericUpDown speedLimit;
	private CheckBox errorDialogs;
	private System.Windows.Forms.Timer statusTimer;

	/// <summary>
	/// Creates the window and its controls.
	/// </summary>
	public ServerForm() {
		this.logList = new ListBox();
		this.logList.Dock = DockStyle.Fill;
		this.statusLabel = new Label();
		this.statusLabel.AutoSize = true;
		Label speedLabel = new Label();
		speedLabel.Text = "Speed limit (KB/s, 0: none)";
		speedLabel.AutoSize = true;
		this.speedLimit = new NumericUpDown();
		this.speedLimit.Maximum = 1000000;
		this.speedLimit.ValueChanged += new EventHandler(this.SpeedLimitChanged);
		this.errorDialogs = new CheckBox();
		this.errorDialogs.Text = "Show error dialogs";
		this.errorDialogs.AutoSize = true;

		FlowLayoutPanel bottom = new FlowLayoutPanel();
		bottom.Dock = DockStyle.Bottom;
		bottom.AutoSize = true;
		bottom.Controls.AddRange(new Control[] { this.statusLabel, speedLabel, this.speedLimit, this.errorDialogs });

		this.Controls.Add(this.logList);
		this.Controls.Add(bottom);
		this.Text = "NNTP tunnel";
		this.Width = 600;
		this.Height = 400;

		this.statusTimer = new System.Windows.Forms.Timer();
		this.statusTimer.Interval = 1000;
		this.statusTimer.Tick += new EventHandler(this.ShowStatus);
		this.ShowStatus(this, EventArgs.Empty);
	}

	/// <summary>
	/// Starts listening for newsreaders once the window is loaded.
	/// </summary>
	protected override void OnLoad(EventArgs e) {
		this.listener = new TcpListener(IPAddress.Loopback, 119);
		this.listener.Start();
		Thread acceptThread = new Thread(new ThreadStart(this.AcceptClients));
		acceptThread.IsBackground = true;
		acceptThread.Start();
		this.statusTimer.Start();
		base.OnLoad(e);
	}

	/// <summary>
	/// Stops listening when the window closes.
	/// </summary>
	protected override void OnFormClosed(FormClosedEventArgs e) {
		this.statusTimer.Stop();
		this.listener.Stop();
		base.OnFormClosed(e);
	}

	/// <summary>
	/// Hands each accepted newsreader to its own connection handler until the listener stops.
	/// </summary>
	private void AcceptClients() {
		try {
			while (true) {
				Socket socket = this.listener.AcceptSocket();
				this.AddConnections(1);
				new ConnectionHandler(socket, this);
			}
		} catch (SocketException) {
		} catch (ObjectDisposedException) {
		}
	}

	/// <summary>
	/// Gets the speed limit shared by every provider session.
	/// </summary>
	/// <returns>The window's one throttle.</returns>
	public Throttle GetThrottle() {
		return this.throttle;
	}

	/// <summary>
	/// Adds to the count of open connections.
	/// </summary>
	/// <param name="delta">The change: 1 for a new connection, -1 for a closed one.</param>
	/// <returns>The count after the change.</returns>
	public int AddConnections(int delta) {
		return Interlocked.Add(ref this.connections, delta);
	}

	/// <summary>
	/// Appends lines to the log list.
	/// </summary>
	/// <param name="lines">The lines to show.</param>
	public void Log(string[] lines) {
		this.BeginInvoke(new MethodInvoker(delegate {
			this.logList.Items.AddRange(lines);
		}));
	}

	/// <summary>
	/// Tells whether errors are shown in dialogs.
	/// </summary>
	/// <returns>True when the check box is ticked.</returns>
	public bool GetShowErrorDialogs() {
		return this.errorDialogs.Checked;
	}

	/// <summary>
	/// Holds every session to the new speed limit.
	/// </summary>
	private void SpeedLimitChanged(object sender, EventArgs e) {
		double bytesPerSecond = (double)this.speedLimit.Value * 1024;
		this.throttle.SetRate(bytesPerSecond);
		this.throttle.SetCapacity(bytesPerSecond);
	}

	/// <summary>
	/// Shows the open connections and the bytes sent.
	/// </summary>
	private void ShowStatus(object sender, EventArgs e) {
		this.statusLabel.Text = string.Format("Connections: {0}   Sent: {1} bytes", this.AddConnections(0), this.TotalStats.GetBytesSent());
	}
}
