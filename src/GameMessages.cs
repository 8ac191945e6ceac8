public enum GameMessages
{
	GameStart = 2
}
