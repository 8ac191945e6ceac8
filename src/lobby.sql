-- The lobby server's database: the published rooms and the players who joined them.
CREATE TABLE Lobbies (
	lobbyname VARCHAR(64) NOT NULL PRIMARY KEY,
	ip VARCHAR(45) NOT NULL,
	lan VARCHAR(45) NOT NULL,
	port INT NOT NULL
);

CREATE TABLE Players (
	lobbyname VARCHAR(64) NOT NULL,
	ip VARCHAR(45) NOT NULL,
	lan VARCHAR(45) NOT NULL,
	port INT NOT NULL
);
