// The first number of every message. TCP: 0 a disconnection, 1 a connection (see ServerConnetionType),
// 2 a game message (see GameMessages). UDP: 1 a position and look update.
public enum MessageType
{
	ClientDisconnection = 0,
	ServerDisconnection = 0,
	ServerConnection = 1,
	PositionRotationUpdate = 1
}
