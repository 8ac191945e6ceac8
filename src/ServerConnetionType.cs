// The second number of a connection message: the confirmation to the joining player, or a player that connected.
public enum ServerConnetionType
{
	ConnectionConfirmation = 0,
	Connection = 1
}
