// Stand-in for the rendezvous/relay and licence server (section B fills it).
throw new NotImplementedException();
