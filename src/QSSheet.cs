/*
 * Holds a sheet's metadata, whose approval status falls back to Published until it is set.
 */
namespace QopsModule
{
    public class QSSheet
    {
        public QSSheet()
        {
        }

        public QSSheet(string id)
        {
            Id = id;
        }

        public string Description { get; set; }
        public string Id { get; set; }

        public QrsOwner Owner { get; set; }

        public bool Published { get; set; }

        /// <summary>
        /// Null means Approved was never assigned. For example, with Published true and no
        /// assignment, Approved reads true.
        /// </summary>
        private bool? _approved;
        public bool Approved {
            get => _approved ?? Published;
            set => _approved = value;
        }


        public string Title { get; set; }
    }
}
