#!/bin/sh
# Stand-in for the main program that the updater starts again; that program is not in this repository.
# It only reports that it ran: it appends its working folder to main-program-standin.log there.
pwd >> main-program-standin.log
