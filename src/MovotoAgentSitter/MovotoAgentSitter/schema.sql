-- GCrawlerProduction: the tables that MovotoAgentSitter reads and writes.
-- Run it in an empty GCrawlerProduction database.
create table jobs (
    id int identity(1,1) primary key,
    state int,
    URL nvarchar(max),
    projectID int,
    infosourceid int,
    round int,
    page int,
    indonpage int,
    forentityid int,
    price int,
    listingstatus nvarchar(100)
);

create table entities (
    id int identity(1,1) primary key,
    url nvarchar(max),
    bestURLID int,
    state int
);

create table jobsattributesvalues (
    id int identity(1,1) primary key,
    attributetypeid int,
    jobid int,
    value nvarchar(max),
    datecreated datetime default getdate()
);

create table eventlog (
    id int identity(1,1) primary key,
    [event] nvarchar(max)
);
