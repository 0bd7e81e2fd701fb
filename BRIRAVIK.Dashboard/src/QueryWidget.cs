/*
 * The base class for widgets backed by a stored query. Setting QueryId resolves the IQuery from
 * the query service and loads the query's date fields into the search context. UpdateParameters
 * rebuilds the parameter list from the query's predicates, keeping any values already entered.
 * AfterDeserialized must run after QueryId is restored, because it fills the title, date fields,
 * default date shortcut and parameters from the resolved query.
 */
namespace BRIRAVIK.Dashboard
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Runtime.Serialization;
	using System.Threading;
	using System.Xml.Serialization;

	using BRIRAVIK.Common;
	using BRIRAVIK.Services;
	using BRIRAVIK.Services.Query;
	using BRIRAVIK.Services.Search;
	using BRIRAVIK.Services.ViewModels;


	public abstract class QueryWidget : Widget
	{
		private string _backgroundColor = "DarkGray";
		public string BackgroundColor
		{
			get
			{
				return this._backgroundColor;
			}
			set
			{
				if (value == this._backgroundColor) return;
				this._backgroundColor = value;
				this.OnPropertyChanged("BackgroundColor");
			}
		}

		private IQuery _query;
		private Guid? _queryId;
		private List<QueryParameter> _parameters;
		/// <summary>
		/// The dashboard constructor replaces this with a fresh context of the same kind.
		/// </summary>
		private DateSearchContext _searchContext = new DateSearchContext(new List<FieldDefinition>(), null, "All");



		protected QueryWidget()
		{

		}

		protected QueryWidget(BRIRAVIK.Dashboard.Dashboard dashboard) : base(dashboard)
		{
			this.SearchContext = new DateSearchContext(new List<FieldDefinition>(), null, "All");
		}

		public Guid? QueryId
		{
			get
			{
				return this._queryId;
			}
			set
			{
				if (Equals(value, this._queryId)) return;
				this._queryId = value;
				if (this._queryId.HasValue)
				{
					var count = 0;
					// Waits at most 5 x 500 ms = 2.5 s for the query service to have queries,
					// blocking the calling thread. If none have loaded by then, the lookup below
					// finds nothing and _query becomes null.
					while (ServiceLocator.Instance.GetService<IQueryService>().Queries.Count == 0 && count < 5)
					{
						Thread.Sleep(500);
						count++;
					}
					this._query = ServiceLocator.Instance.GetService<IQueryService>().Queries.FirstOrDefault(q => q.ID == this._queryId);
					if (this._query != null)
					{
						if (this.SearchContext != null)
						{
							this.SearchContext.AvailableDateFields = this._query?.Service.GetDateFields(this._query.ComponentTypeName)?.ToList();


						}

					}

				}
				this.OnPropertyChanged("QueryId");
				this.OnPropertyChanged("Query");
			}
		}

		public void UpdateParameters()
		{
			if (this._query == null) return;
			var comparer = new QueryParameterComparer();
			// Collects the parameters of every predicate and removes duplicates with
			// QueryParameterComparer.
			List<QueryParameter> queryParameters = new List<QueryParameter>(this._query.GetPredicates().SelectMany(p => p.GetParameters()).Distinct(comparer));

			foreach (var parameter in queryParameters)
			{
				// A value is carried over only when both name and data type match. New parameters
				// keep their own value, and old ones the query no longer uses are dropped.
				var existing = this.Parameters?.FirstOrDefault(x => x.Name == parameter.Name && x.DataType == parameter.DataType);
				if (existing == null) continue;
				parameter.Value = existing.Value;
			}
			this.Parameters = queryParameters;
		}

		public DateSearchContext SearchContext
		{
			get => this._searchContext;
			set
			{
				if (Equals(value, this._searchContext)) return;
				this._searchContext = value;
				this.OnPropertyChanged("SearchContext");
			}
		}

		[IgnoreDataMember]
		[XmlIgnore]
		public IQuery Query
		{
			get
			{
				return this._query;
			}
		}

		public List<QueryParameter> Parameters
		{
			get
			{
				return this._parameters;
			}
			set
			{
				if (Equals(value, this._parameters)) return;
				this._parameters = value;
				this.OnPropertyChanged("Parameters");
			}
		}

		private BRIRAVIK.Common.DelegateCommand _queryClickedCommand;

		[IgnoreDataMember]
		[XmlIgnore]
		public BRIRAVIK.Common.DelegateCommand QueryClickedCommand
		{
			get
			{
				if (this._queryClickedCommand == null)
					this._queryClickedCommand = new BRIRAVIK.Common.DelegateCommand(this.QueryClickedCommandExecute,
						this.QueryClickedCommandCanExecute);
				return this._queryClickedCommand;
			}
		}

		private bool QueryClickedCommandCanExecute(object obj)
		{
			return true;
		}

		private void QueryClickedCommandExecute(object obj)
		{
			this.OnWidgetClicked(new WidgetClickedEventArgs(obj as Widget));
		}

		public override void AfterDeserialized()
		{
			if (string.IsNullOrWhiteSpace(this.Title) && this.Query != null)
			{
				// An untitled widget takes the query's long name.
				this.Title = this.Query.LongName;
			}
			if (this.Query != null)
			{
				var dateFieldDefinitions = this.Query.Service.GetDateFields(this.Query.ComponentTypeName).ToList();

				if (this.SearchContext == null)
				{
					// Without a context, a new one is made from the query's date fields.
					this.SearchContext = new DateSearchContext(dateFieldDefinitions, null);
				}
				else
				{
					this.SearchContext.AvailableDateFields = dateFieldDefinitions.ToList();
				}
			}

			if (this.SearchContext != null && string.IsNullOrWhiteSpace(this.SearchContext.DateSearchShortcut))
			{
				// Defaults to the first available shortcut, which can be null if there are none.
				this.SearchContext.DateSearchShortcut = this.SearchContext.AvailableDateShortcuts.FirstOrDefault();
			}
			// Runs last because it needs the resolved query to rebuild the parameters.
			this.UpdateParameters();
		}
	}
}
