// Stand-in for the game: its classes come in the next pieces of work.
